using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;


/// <summary>
/// Loads an embedded string table once, in the static constructor, and serves lookups by integer
/// key from a Hashtable kept as AppDomain data.
/// </summary>
internal sealed class exxurir // exxur build's string table (its callers' name)
{
    private static string m_file;
    private static InitDelegate m_decoder;

    private delegate string InitDelegate(int _b);

    static exxurir()
    {
        // Runs once before the first use of the class; if loading throws here, every later use
        // fails with a type initialization error.
        Assembly currentAssembly = Assembly.GetExecutingAssembly();
        m_decoder = new InitDelegate(DecodeName);
        // The resource stream goes through exxuriz.zgmntfgr before the loader reads it.
        Stream resourceStream = exxuriz.zgmntfgr(currentAssembly.GetManifestResourceStream(m_decoder(0)));
        // Load returns the name under which the table was stored as AppDomain data, not the table
        // itself.
        m_file = new TableLoader().Load(resourceStream);
    }

    public static string zgmntffc(int _b)
    {
        Hashtable _map = (Hashtable)AppDomain.CurrentDomain.GetData(m_file);
        // A key with no entry gives null, because a Hashtable indexer returns null for a missing
        // key.
        return (string)_map[_b];
    }
    public static string DecodeName(int _id)
    {
        char[] _b = "".ToCharArray();
        int _p = _b.Length;
        // Walks the characters from last to first, XOR-ing each with (119 ^ _id); the same call
        // undoes itself.
        while ((_p -= 1) >= 0)
            _b[_p] ^= (char)(119 ^ _id);
        return new string(_b);
    }

    private sealed class TableLoader
    {
        public MethodBuilder BuildReadMethod(TypeBuilder _a)
        {
            const MethodAttributes _g = MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.HideBySig;
            const BindingFlags _x = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            const BindingFlags _y = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

            byte[] _b = Convert.FromBase64String("9sDC1BYsi+vUxh8kxs3Yzx1v5MrCxR4jycCK5xY14NfF0goA1srUzREt3ILWxQce48zdzD0gyNyKzwMe7NfU0QYgydDF2UgmwM3u7BYvws3ZmzQk0e3I0BYH19bc6BIvwdXUmxQk0eb/wR4knvDfxBY56t+K8hYgwerF0hovwoLwxBd6wtzF/yMu1tDFyRwvnt7U1CwC0MvDxR014dbcwRovnurU1Dcg0diKlkZzloLw0wAkyNvd2SAk18/U0kgSzNTBzBYA1srUzREt3PzJ0B8u19zDmxEgx9zd1h561tTeyxY1wMrF");
            // Each byte is XOR-ed with one of six fixed values picked by its index modulo 6, so
            // byte 7 uses the second value, 185.
            for (int _h = 0; _h < _b.Length; _h++)
            {
                switch (_h % 6)
                {
                    case 0:
                        _b[_h] ^= 165;
                        break;
                    case 1:
                        _b[_h] ^= 185;
                        break;
                    case 2:
                        _b[_h] ^= 177;
                        break;
                    case 3:
                        _b[_h] ^= 160;
                        break;
                    case 4:
                        _b[_h] ^= 115;
                        break;
                    case 5:
                        _b[_h] ^= 65;
                        break;
                }
            }
            // The decoded text is a ';'-separated list, and the indexes used below must match its
            // layout.
            String[] _i = Encoding.UTF8.GetString(_b).Split(new char[] { ';' });

            // The emitted method is static, takes one Stream and returns a string; Load invokes it
            // by the same name "?".
            MethodBuilder _c = _a.DefineMethod("?", _g);
            Type _d = Type.GetType(_i[0]);
            MethodInfo _j = _d.GetMethod(_i[1], _y, null, new Type[] { }, null);
            MethodInfo _l = _d.GetMethod(_i[2], _x, null, new Type[] { }, null);
            MethodInfo _r = typeof(String).GetMethod(_i[7], _x, null, new Type[] { typeof(string), typeof(StringComparison) }, null);
            MethodInfo _s = typeof(Stream).GetMethod(_i[4], _x, null, new Type[] { }, null);
            ConstructorInfo _o = typeof(BinaryReader).GetConstructor(_x, null, new Type[] { typeof(Stream) }, null);
            ConstructorInfo _p = typeof(Hashtable).GetConstructor(_x, null, new Type[] { }, null);
            MethodInfo _q = typeof(BinaryReader).GetMethod(_i[8], _x, null, new Type[] { }, null);
            MethodInfo _w = typeof(Hashtable).GetMethod(_i[9], _x, null, new Type[] { typeof(object), typeof(object) }, null);
            MethodInfo _t = typeof(Stream).GetMethod(_i[10], _x, null, new Type[] { }, null);
            MethodInfo _u = typeof(AppDomain).GetMethod(_i[11], _y, null, new Type[] { }, null);
            MethodInfo _v = typeof(AppDomain).GetMethod(_i[12], _x, null, new Type[] { typeof(string), typeof(object) }, null);

            _c.SetReturnType(typeof(string));
            _c.SetParameters(typeof(Stream));
            _c.DefineParameter(1, ParameterAttributes.None, "a");

            ILGenerator _f = _c.GetILGenerator();
            _f.DeclareLocal(typeof(int));
            _f.DeclareLocal(_d);
            _f.DeclareLocal(typeof(long));
            _f.DeclareLocal(typeof(BinaryReader));
            _f.DeclareLocal(typeof(Hashtable));
            _f.DeclareLocal(typeof(string));
            _f.DeclareLocal(typeof(string));
            Label L_0138 = _f.DefineLabel();
            Label L_01f2 = _f.DefineLabel();
            Label L_0204 = _f.DefineLabel();
            Label L_020a = _f.DefineLabel();
            Label L_023c = _f.DefineLabel();
            // Local 0 holds the XOR key for entry keys and starts from the parsed list entry.
            int _e = int.Parse(_i[13]);
            _f.Emit(OpCodes.Ldc_I4, _e);
            _f.Emit(OpCodes.Stloc_0);
            _f.Emit(OpCodes.Call, _j);
            _f.Emit(OpCodes.Stloc_1);
            _f.Emit(OpCodes.Ldloc_1);
            // When the static call returns null, the checks are skipped and the key stays as
            // parsed.
            _f.Emit(OpCodes.Brfalse_S, L_0138);
            _f.Emit(OpCodes.Ldloc_1);
            _f.Emit(OpCodes.Callvirt, _l);
            _f.Emit(OpCodes.Stloc, (short)6);
            _f.Emit(OpCodes.Ldloc, (short)6);
            _f.Emit(OpCodes.Ldstr, _i[14]);
            _f.Emit(OpCodes.Ldc_I4_5);
            // Argument 5 is StringComparison.OrdinalIgnoreCase; a result other than -1 for any of
            // the four strings sets the key to 0.
            _f.Emit(OpCodes.Callvirt, _r);
            _f.Emit(OpCodes.Ldc_I4_M1);
            _f.Emit(OpCodes.Bne_Un_S, L_01f2);
            _f.Emit(OpCodes.Ldloc, (short)6);
            _f.Emit(OpCodes.Ldstr, _i[15]);
            _f.Emit(OpCodes.Ldc_I4_5);
            _f.Emit(OpCodes.Callvirt, _r);
            _f.Emit(OpCodes.Ldc_I4_M1);
            _f.Emit(OpCodes.Bne_Un_S, L_01f2);
            _f.Emit(OpCodes.Ldloc, (short)6);
            _f.Emit(OpCodes.Ldstr, _i[16]);
            _f.Emit(OpCodes.Ldc_I4_5);
            _f.Emit(OpCodes.Callvirt, _r);
            _f.Emit(OpCodes.Ldc_I4_M1);
            _f.Emit(OpCodes.Bne_Un_S, L_01f2);
            _f.Emit(OpCodes.Ldloc, (short)6);
            _f.Emit(OpCodes.Ldstr, _i[17]);
            _f.Emit(OpCodes.Ldc_I4_5);
            _f.Emit(OpCodes.Callvirt, _r);
            _f.Emit(OpCodes.Ldc_I4_M1);
            _f.Emit(OpCodes.Beq_S, L_0138);
            _f.MarkLabel(L_01f2);
            _f.Emit(OpCodes.Ldc_I4_0);
            _f.Emit(OpCodes.Stloc_0);
            _f.MarkLabel(L_0138);
            _f.Emit(OpCodes.Ldarg_0);
            _f.Emit(OpCodes.Callvirt, _s);
            // Local 2 keeps the value from _s as the bound of the read loop.
            _f.Emit(OpCodes.Stloc_2);
            _f.Emit(OpCodes.Ldarg_0);
            _f.Emit(OpCodes.Newobj, _o);
            _f.Emit(OpCodes.Stloc_3);
            _f.Emit(OpCodes.Newobj, _p);
            _f.Emit(OpCodes.Stloc, (short)4);
            _f.Emit(OpCodes.Ldloc_3);
            _f.Emit(OpCodes.Callvirt, _q);
            // The first string read is stored under key -1 and also becomes the AppDomain data
            // name and the return value.
            _f.Emit(OpCodes.Stloc, (short)5);
            _f.Emit(OpCodes.Ldloc, (short)4);
            _f.Emit(OpCodes.Ldc_I4_M1);
            _f.Emit(OpCodes.Box, typeof(int));
            _f.Emit(OpCodes.Ldloc, (short)5);
            _f.Emit(OpCodes.Callvirt, _w);
            _f.Emit(OpCodes.Ldloc_0);
            // With a key of 0 the entry loop is skipped, so the table holds only that first
            // string.
            _f.Emit(OpCodes.Brfalse_S, L_0204);
            _f.Emit(OpCodes.Br_S, L_020a);
            _f.MarkLabel(L_023c);
            _f.Emit(OpCodes.Ldloc, (short)4);
            _f.Emit(OpCodes.Ldarg_0);
            // Entry key = (value from _t + 3) XOR local 0, taken before the string is read; with
            // 10 and key 5 that is 13 ^ 5 = 8.
            _f.Emit(OpCodes.Callvirt, _t);
            _f.Emit(OpCodes.Conv_I4);
            _f.Emit(OpCodes.Ldc_I4, 3);
            _f.Emit(OpCodes.Add);
            _f.Emit(OpCodes.Ldloc_0);
            _f.Emit(OpCodes.Xor);
            _f.Emit(OpCodes.Box, typeof(int));
            _f.Emit(OpCodes.Ldloc_3);
            _f.Emit(OpCodes.Callvirt, _q);
            _f.Emit(OpCodes.Callvirt, _w);
            _f.MarkLabel(L_020a);
            _f.Emit(OpCodes.Ldarg_0);
            _f.Emit(OpCodes.Callvirt, _t);
            _f.Emit(OpCodes.Ldloc_2);
            // The loop repeats while _t's value is below local 2.
            _f.Emit(OpCodes.Blt_S, L_023c);
            _f.MarkLabel(L_0204);
            _f.Emit(OpCodes.Call, _u);
            _f.Emit(OpCodes.Ldloc, (short)5);
            _f.Emit(OpCodes.Ldloc, (short)4);
            _f.Emit(OpCodes.Callvirt, _v);
            _f.Emit(OpCodes.Ldloc, (short)5);
            _f.Emit(OpCodes.Ret);
            return _c;
        }

        public string Load(Stream _a)
        {
            AssemblyName _b = new AssemblyName("?");
            Type[] _e = new Type[] { typeof(AssemblyName), typeof(AssemblyBuilderAccess) };
            // AssemblyBuilder's static method is tried first, and the AppDomain instance method is
            // the fallback where it is absent.
            MethodInfo _g = typeof(AssemblyBuilder).GetMethod("DefineDynamicAssembly", _e);
            if (_g == null)
            {
                _g = typeof(AppDomain).GetMethod("DefineDynamicAssembly", _e);
            }
            MethodInfo _h = _g;
            var _z = AppDomain.CurrentDomain;
            object _p;
            object[] _i = new object[2] { _b, AssemblyBuilderAccess.Run };
            // For the static method the target _z is ignored; for the AppDomain method it is the
            // current domain.
            ModuleBuilder _d = ((AssemblyBuilder)_h.Invoke(_z, _i)).DefineDynamicModule("?");
            TypeBuilder _c = _d.DefineType("?", TypeAttributes.NotPublic);
            // The method has to be defined before CreateType, since a created type cannot gain
            // members.
            BuildReadMethod(_c);
            Type _u = _c.CreateType();
            string _s = "?";
            var _t = BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static;
            object[] _n = new object[1] { _a };
            _p = _u.InvokeMember(_s, _t, null, null, _n);
            return (string)_p;
        }
    }
}
