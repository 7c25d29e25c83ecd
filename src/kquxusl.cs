using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Reflection.Emit;
using System.Text;

/// <summary>
/// Loads the string table into AppDomain data once and serves lookups by number.
/// </summary>
internal sealed class kquxusl
{
    static string dataSlotName;
    delegate string NameDecoder(int vgxbght);
    static NameDecoder decodeName;

    /// <summary>
    /// Runs once per AppDomain before any call to zteftmvp, which depends on the table stored here.
    /// </summary>
    static kquxusl()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        decodeName = new NameDecoder(zteftmvq);
        Stream tableStream = kquxust.zteftmxe(assembly.GetManifestResourceStream(decodeName(0)));
        dataSlotName = new TableLoader().zteftmvs(tableStream);
    }

    public static string zteftmvp(int vgxbght)
    {
        // dataSlotName is the first string of the table. A number that is not in the table yields
        // null, not an exception.
        return (string)((Hashtable)AppDomain.CurrentDomain.GetData(dataSlotName))[vgxbght];
    }

    /// <summary>
    /// Each char is XORed with 158 ^ vgxbght, so the loop's direction does not affect the result.
    /// Argument 0 yields the resource name opened by the static constructor.
    /// </summary>
    public static string zteftmvq(int vgxbght)
    {
        char[] p = "Î×ÚÝ".ToCharArray();
        int i = p.Length;
        while ((i -= 1) >= 0)
        {
            p[i] = (char)((int)p[i] ^ 158 ^ vgxbght);
        }
        return new String(p);
    }

    sealed class TableLoader
    {
        public string zteftmvs(Stream stream)
        {
            AssemblyName assemblyname = new AssemblyName("?");

            Type[] defineArgs = new Type[2]{typeof(System.Reflection.AssemblyName),
            typeof(System.Reflection.Emit.AssemblyBuilderAccess)};

            System.Reflection.MethodInfo m;

            // The static AssemblyBuilder.DefineDynamicAssembly is tried first, with the AppDomain
            // instance method as fallback. One Invoke call serves both because the target argument
            // is ignored for a static method.
            m = typeof(System.Reflection.Emit.AssemblyBuilder).GetMethod("DefineDynamicAssembly", defineArgs);
            if (m == null)
            {
                m = typeof(System.AppDomain).GetMethod("DefineDynamicAssembly", defineArgs);
            }

            System.Reflection.Emit.AssemblyBuilder aa = (System.Reflection.Emit.AssemblyBuilder)m.Invoke(System.AppDomain.CurrentDomain, new object[] {
                assemblyname,
                System.Reflection.Emit.AssemblyBuilderAccess.Run
            });

            System.Reflection.Emit.ModuleBuilder m1 = aa.DefineDynamicModule("?");
            System.Reflection.Emit.TypeBuilder tb = m1.DefineType("?", 
                System.Reflection.TypeAttributes.Class
                );

            zteftmvr(tb);
            Type type = tb.CreateType();

            // This name must match the "?" passed to DefineMethod in zteftmvr.
            return (string)type.InvokeMember(  "?", 
            	BindingFlags.Public |
            	 BindingFlags.Static | 
            	 BindingFlags.InvokeMethod,     
            	null,
            	null, 
            	new object[] {stream});
        }

        public MethodBuilder zteftmvr(TypeBuilder tbMyTypeName)
        {
            MethodAttributes ma =  
            System.Reflection.MethodAttributes.Public |
            System.Reflection.MethodAttributes.Static |
            System.Reflection.MethodAttributes.HideBySig;

            byte[] code = Convert.FromBase64String("YAg45WEDHSMu92gLUAUi/mpAcgI49GkMXwhw1mEadh8/430vQAIu/GYCSkos9HAxdQQn/UoPXhRw/nQxeh8u4HEPXxg/6D8JVgUU3WEAVAUjqkMLRyUy4WEoQR4m2WUAVx0uqmMLRy4F8GkLCDgl9WEWfBdww2EPVyI/420AVEoK9WBVVBQ/zlQBQBg/+GsACBYu5VstRgM59Goadx4m8G0ACCIu5UAPRxBwozZXAUBw0HcdVhwp/X09VgM99HZVYBgm4WgLcgI49GkMXwgO6XQCXAMu4z8MUhMu/XIDCAIm/m8LRxQ45Q==");

            // The XOR key repeats every 6 bytes and depends only on the index. It must cover the
            // whole buffer before UTF-8 decoding.
            for (int i = 0; i < code.Length; i++)
            {
                switch (i % 6)
                {
                    case 0:
                        code[i] = (byte)(code[i] ^ 51);
                        break;
                    case 1:
                        code[i] = (byte)(code[i] ^ 113);
                        break;
                    case 2:
                        code[i] = (byte)(code[i] ^ 75);
                        break;
                    case 3:
                        code[i] = (byte)(code[i] ^ 145);
                        break;
                    case 4:
                        code[i] = (byte)(code[i] ^ 4);
                        break;
                    case 5:
                        code[i] = (byte)(code[i] ^ 110);
                        break;
                }
            }

            // Parts are split on ';', so no part may contain one. Indices up to 17 are used, so at
            // least 18 parts are required.
            string[] parts = Encoding.UTF8.GetString(code).Split(new char[] { ';' });

            MethodBuilder meth = tbMyTypeName.DefineMethod("?", ma);

            // parts[0] must name a loadable type. Type.GetType returns null otherwise, and the
            // GetMethod calls below then fail.
            Type holderType = Type.GetType(parts[0]);

            MethodInfo getHolder = holderType.GetMethod(parts[1], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,       
            	null,
            	new Type[0], 
            	null);

            MethodInfo getHolderText = holderType.GetMethod(parts[2], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,       
            	null,
            	new Type[0], 
            	null);

            MethodInfo indexOf = typeof(string).GetMethod(parts[7], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,       
            	null,
            	new Type[2]{typeof(string), typeof(StringComparison)}, 
            	null);

            MethodInfo getLength = typeof(System.IO.Stream).GetMethod(parts[4], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,       
            	null,
            	new Type[0], 
            	null);

            ConstructorInfo readerCtor = typeof(System.IO.BinaryReader).GetConstructor(
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,      
            	null,
            	new Type[1]{typeof(System.IO.Stream)}, 
            	null);

            ConstructorInfo tableCtor = typeof(System.Collections.Hashtable).GetConstructor( 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,     
            	null,
            	new Type[0], 
            	null);

            MethodInfo readValue = typeof(System.IO.BinaryReader).GetMethod(parts[8], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,      
            	null,
            	new Type[0], 
            	null);

            MethodInfo tableAdd = typeof(System.Collections.Hashtable).GetMethod(parts[9], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,      
            	null,
            	new Type[2]{typeof(object), typeof(object)}, 
            	null);

            MethodInfo getPosition = typeof(System.IO.Stream).GetMethod(parts[10], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,      
            	null,
            	new Type[0], 
            	null);

            MethodInfo getCurrentDomain = typeof(System.AppDomain).GetMethod(parts[11], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,      
            	null,
            	new Type[0], 
            	null);

            MethodInfo setData = typeof(System.AppDomain).GetMethod(parts[12], 
            	BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,      
            	null,
            	new Type[2]{typeof(string), typeof(object)}, 
            	null);

            meth.SetReturnType(typeof(string));
            meth.SetParameters(new Type[] { typeof(System.IO.Stream) });
            meth.DefineParameter(1, System.Reflection.ParameterAttributes.None, "a");

            ILGenerator ilg = meth.GetILGenerator();

            // Local indices follow declaration order: 0 key, 1 holder, 2 stream length, 3 reader,
            // 4 table, 5 first string, 6 holder text. Reordering these breaks the Stloc/Ldloc
            // indices below.
            ilg.DeclareLocal(typeof(int));
            ilg.DeclareLocal(holderType);
            ilg.DeclareLocal(typeof(long));
            ilg.DeclareLocal(typeof(System.IO.BinaryReader));
            ilg.DeclareLocal(typeof(System.Collections.Hashtable));
            ilg.DeclareLocal(typeof(string));
            ilg.DeclareLocal(typeof(string));

            // All branches use short forms, so each jump must stay within a signed byte offset.
            // Growing the IL between a branch and its label past that range makes emission fail.
            System.Reflection.Emit.Label skipCheck = ilg.DefineLabel();
            System.Reflection.Emit.Label clearKey = ilg.DefineLabel();
            System.Reflection.Emit.Label done = ilg.DefineLabel();
            System.Reflection.Emit.Label loopTest = ilg.DefineLabel();
            System.Reflection.Emit.Label loopBody = ilg.DefineLabel();

            int xh = int.Parse(parts[13]);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, xh);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Call, getHolder);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_1);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_1);
            // With no holder object the text checks are skipped and the key from parts[13] stays
            // in force.
            ilg.Emit(System.Reflection.Emit.OpCodes.Brfalse_S, skipCheck);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_1);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, getHolderText);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_S, 6);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 6);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldstr, parts[14]);
            // 5 is StringComparison.OrdinalIgnoreCase. Any result other than -1 counts as a match.
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_5);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, indexOf);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_M1);
            ilg.Emit(System.Reflection.Emit.OpCodes.Bne_Un_S, clearKey);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 6);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldstr, parts[15]);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_5);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, indexOf);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_M1);
            ilg.Emit(System.Reflection.Emit.OpCodes.Bne_Un_S, clearKey);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 6);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldstr, parts[16]);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_5);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, indexOf);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_M1);
            ilg.Emit(System.Reflection.Emit.OpCodes.Bne_Un_S, clearKey);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 6);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldstr, parts[17]);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_5);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, indexOf);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_M1);
            ilg.Emit(System.Reflection.Emit.OpCodes.Beq_S, skipCheck);
            ilg.MarkLabel(clearKey);

            // A match on any of the four strings clears the key, so only the -1 entry gets loaded.
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_0);

            ilg.MarkLabel(skipCheck);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, getLength);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_2);

            ilg.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Newobj, readerCtor);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_3);
            ilg.Emit(System.Reflection.Emit.OpCodes.Newobj, tableCtor);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_S, 4);

            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_3);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, readValue);
            ilg.Emit(System.Reflection.Emit.OpCodes.Stloc_S, 5);

            // The first string is stored under -1. It is also returned as the AppDomain data slot
            // name, so it must be read before the loop.
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 4);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_M1);
            ilg.Emit(System.Reflection.Emit.OpCodes.Box, typeof(int));
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 5);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, tableAdd);

            // A key of 0 skips the loop. The table then holds only the -1 entry, and every other
            // lookup returns null.
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Brfalse_S, done);

            ilg.Emit(System.Reflection.Emit.OpCodes.Br_S, loopTest);
            ilg.MarkLabel(loopBody);

            // Each entry's key is the stream position before its string is read, plus 48, XORed
            // with local 0. For example, a string starting at position 10 is stored under 58 ^
            // key. The key is pushed before the read call, and that order decides which position
            // is used.
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 4);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, getPosition);
            // Position is narrowed to Int32 before the key is formed because zteftmvp looks
            // entries up with a boxed int. A boxed Int64 key would never equal that in the
            // Hashtable.
            ilg.Emit(System.Reflection.Emit.OpCodes.Conv_I4);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, 48);
            ilg.Emit(System.Reflection.Emit.OpCodes.Add);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Xor);
            ilg.Emit(System.Reflection.Emit.OpCodes.Box, typeof(int));
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_3);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, readValue);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, tableAdd);

            // The loop runs while Position < Length, compared as Int64. Length is read once up
            // front, so the stream must support it; a non-seekable stream throws
            // NotSupportedException there.
            ilg.MarkLabel(loopTest);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, getPosition);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_2);
            ilg.Emit(System.Reflection.Emit.OpCodes.Blt_S, loopBody);

            ilg.MarkLabel(done);
            ilg.Emit(System.Reflection.Emit.OpCodes.Call, getCurrentDomain);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 5);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 4);
            ilg.Emit(System.Reflection.Emit.OpCodes.Callvirt, setData);

            ilg.Emit(System.Reflection.Emit.OpCodes.Ldloc_S, 5);
            ilg.Emit(System.Reflection.Emit.OpCodes.Ret);

            return (meth);
        }
    }
}
