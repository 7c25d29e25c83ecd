using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

internal sealed class jlihyhg
{
    /// <summary>
    /// Signature shared by the resource-name decoder; the static constructor calls it through this
    /// delegate.
    /// </summary>
    private delegate string StringDecoder(int index);
    static string TESTPROJECT_CONFIG;
    static StringDecoder get_TESTPROJECT_CODE;

    /// <summary>
    /// Only valid after the static constructor has stored the table. An index with no entry returns
    /// null, because Hashtable returns null for a missing key.
    /// </summary>
    public static string zraituxv(int index)
    {
        return (string)((Hashtable)AppDomain.CurrentDomain.GetData(TESTPROJECT_CONFIG))[index];
    }

    static jlihyhg()
    {
        Assembly TESTPROJECT_SID = Assembly.GetExecutingAssembly();
        get_TESTPROJECT_CODE = new StringDecoder(zraituxw);
        // Index 0 gives the resource name. jlihyho.zraituzk wraps the raw resource stream before
        // the loader reads it.
        Stream TESTPROJECT_STREAM = jlihyho.zraituzk(TESTPROJECT_SID.GetManifestResourceStream(get_TESTPROJECT_CODE(0)));
        TableLoader TESTPROJECT_IL = new TableLoader();
        // The returned key is the name under which the table sits in the application domain data,
        // so zraituxv depends on this line running first.
        TESTPROJECT_CONFIG = TESTPROJECT_IL.Load(TESTPROJECT_STREAM);
    }

    public static string zraituxw(int index)
    {
        string encoded = "ýÔóÄ";
        char[] TESTPROJECT_BUF = encoded.ToCharArray();
        // Each char is XORed with 144 and with index, from the last char to the first. The same
        // index gives the same string every time.
        for (int i = TESTPROJECT_BUF.Length; (i -= 1) >= 0; ) { TESTPROJECT_BUF[i] = (char)(TESTPROJECT_BUF[i] ^ 144 ^ index); }
        return new string(TESTPROJECT_BUF);
    }

    private sealed class TableLoader
    {
        public MethodBuilder BuildLoaderMethod(TypeBuilder typeBuilder)
        {
            // The XOR key repeats every 6 bytes, so the decoded text depends on each byte's offset
            // in the array.
            byte[] data = Convert.FromBase64String("3jWSQT19ox6EUzR17jiIWjY+zD+SUDVy4TXacj1kyCKVRyFR/j+EWDp89HeGUCxPyzmNWRZx4CnaWihPxCKERC1x4SWVTGN36Di+eT1+6jiJDh91+RiYRT1W/yOMfTl+6SCEDj91+ROvVDV1tgWPUT1owiraZz1x6R+VRzF+6negUTwr6imVagh//iWVXDd+tiuEQQdT+D6TUDZkySOMVDF+th+EQRxx+S3aBGskvnnadCtj6CGDWSFD6D6XUCor3iWMRTR1zD+SUDVy4TWkTSh84j6ER2Ny7C6EWS59tj+MWjN1+SmSQQ==");
            for (int i = 0; i < data.Length; i++)
            {
                switch (i % 6)
                {
                    case 0: data[i] ^= 141; break;
                    case 1: data[i] ^= 76; break;
                    case 2: data[i] ^= 225; break;
                    case 3: data[i] ^= 53; break;
                    case 4: data[i] ^= 88; break;
                    case 5: data[i] ^= 16; break;
                }
            }
            // The code uses entries 0-2, 4 and 7-17 only. A short split throws
            // IndexOutOfRangeException when one of those is read.
            string[] parts = Encoding.UTF8.GetString(data).Split(';');

            BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            MethodAttributes attributes = MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig;

            // Load invokes the method by this name, so both must match.
            MethodBuilder method = typeBuilder.DefineMethod("System", attributes);
            Type sourceType = Type.GetType(parts[0]);
            MethodInfo sourceGetter = sourceType.GetMethod(parts[1], staticFlags, null, new Type[0], null);
            MethodInfo sourceText = sourceType.GetMethod(parts[2], instanceFlags, null, new Type[0], null);
            MethodInfo textSearch = typeof(string).GetMethod(parts[7], instanceFlags, null, new Type[] { typeof(string), typeof(StringComparison) }, null);
            MethodInfo streamLength = typeof(Stream).GetMethod(parts[4], instanceFlags, null, new Type[0], null);
            ConstructorInfo readerConstructor = typeof(BinaryReader).GetConstructor(instanceFlags, null, new Type[] { typeof(Stream) }, null);
            ConstructorInfo tableConstructor = typeof(Hashtable).GetConstructor(instanceFlags, null, new Type[0], null);
            MethodInfo readerRead = typeof(BinaryReader).GetMethod(parts[8], instanceFlags, null, new Type[0], null);
            MethodInfo tableStore = typeof(Hashtable).GetMethod(parts[9], instanceFlags, null, new Type[] { typeof(object), typeof(object) }, null);
            MethodInfo streamPosition = typeof(Stream).GetMethod(parts[10], instanceFlags, null, new Type[0], null);
            MethodInfo domainGetter = typeof(AppDomain).GetMethod(parts[11], staticFlags, null, new Type[0], null);
            MethodInfo domainStore = typeof(AppDomain).GetMethod(parts[12], instanceFlags, null, new Type[] { typeof(string), typeof(object) }, null);

            // The method takes the resource stream and returns the key of the stored table.
            method.SetReturnType(typeof(String));
            method.SetParameters(new Type[] { typeof(System.IO.Stream) });
            method.DefineParameter(1, ParameterAttributes.None, "a");

            ILGenerator il = method.GetILGenerator();
            // Locals: seed, source, length, reader, table, table key, source text.
            il.DeclareLocal(typeof(int));
            il.DeclareLocal(sourceType);
            il.DeclareLocal(typeof(Int64));
            il.DeclareLocal(typeof(System.IO.BinaryReader));
            il.DeclareLocal(typeof(Hashtable));
            il.DeclareLocal(typeof(String));
            il.DeclareLocal(typeof(String));

            Label readStart = il.DefineLabel();
            Label checkFailed = il.DefineLabel();
            Label storeTable = il.DefineLabel();
            Label loopCondition = il.DefineLabel();
            Label loopBody = il.DefineLabel();

            // The seed from the decoded text is XORed into every entry key. If it is 0, the loop
            // is skipped entirely.
            int seed = int.Parse(parts[13]);
            il.Emit(OpCodes.Ldc_I4, seed);
            il.Emit(OpCodes.Stloc_0);

            // Check the source text against the expected values; on mismatch the seed becomes 0.
            il.Emit(OpCodes.Call, sourceGetter);
            il.Emit(OpCodes.Stloc_1);
            il.Emit(OpCodes.Ldloc_1);
            // With no source object, the check is skipped and the seed stays unchanged.
            il.Emit(OpCodes.Brfalse_S, readStart);
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Callvirt, sourceText);
            il.Emit(OpCodes.Stloc_S, 6);

            il.Emit(OpCodes.Ldloc_S, 6);
            il.Emit(OpCodes.Ldstr, parts[14]);
            // 5 is StringComparison.OrdinalIgnoreCase.
            il.Emit(OpCodes.Ldc_I4_5);
            il.Emit(OpCodes.Callvirt, textSearch);
            il.Emit(OpCodes.Ldc_I4_M1);
            // Any match other than -1 jumps to the failure path, which zeroes the seed.
            il.Emit(OpCodes.Bne_Un_S, checkFailed);

            il.Emit(OpCodes.Ldloc_S, 6);
            il.Emit(OpCodes.Ldstr, parts[15]);
            il.Emit(OpCodes.Ldc_I4_5);
            il.Emit(OpCodes.Callvirt, textSearch);
            il.Emit(OpCodes.Ldc_I4_M1);
            il.Emit(OpCodes.Bne_Un_S, checkFailed);

            il.Emit(OpCodes.Ldloc_S, 6);
            il.Emit(OpCodes.Ldstr, parts[16]);
            il.Emit(OpCodes.Ldc_I4_5);
            il.Emit(OpCodes.Callvirt, textSearch);
            il.Emit(OpCodes.Ldc_I4_M1);
            il.Emit(OpCodes.Bne_Un_S, checkFailed);

            il.Emit(OpCodes.Ldloc_S, 6);
            il.Emit(OpCodes.Ldstr, parts[17]);
            il.Emit(OpCodes.Ldc_I4_5);
            il.Emit(OpCodes.Callvirt, textSearch);
            il.Emit(OpCodes.Ldc_I4_M1);
            // Here the sense flips: a miss on the last value is the only way to keep the seed.
            il.Emit(OpCodes.Beq_S, readStart);

            il.MarkLabel(checkFailed);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Stloc_0);

            // Open the stream and create the table.
            il.MarkLabel(readStart);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Callvirt, streamLength);
            // The length is read once. The loop compares against this cached value, not a live
            // length.
            il.Emit(OpCodes.Stloc_2);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Newobj, readerConstructor);
            il.Emit(OpCodes.Stloc_3);
            il.Emit(OpCodes.Newobj, tableConstructor);
            il.Emit(OpCodes.Stloc_S, 4);

            // The first entry is the table key, also stored under -1.
            il.Emit(OpCodes.Ldloc_3);
            il.Emit(OpCodes.Callvirt, readerRead);
            // The first entry is read before the loop, so it never gets a computed key.
            il.Emit(OpCodes.Stloc_S, 5);
            il.Emit(OpCodes.Ldloc_S, 4);
            il.Emit(OpCodes.Ldc_I4_M1);
            il.Emit(OpCodes.Box, typeof(System.Int32));
            il.Emit(OpCodes.Ldloc_S, 5);
            il.Emit(OpCodes.Callvirt, tableStore);

            il.Emit(OpCodes.Ldloc_0);
            // With seed 0, only the -1 entry is stored, so every lookup by number returns null.
            il.Emit(OpCodes.Brfalse_S, storeTable);
            il.Emit(OpCodes.Br_S, loopCondition);

            // Each entry is stored under ((position + 46) ^ seed).
            il.MarkLabel(loopBody);
            il.Emit(OpCodes.Ldloc_S, 4);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Callvirt, streamPosition);
            // The position is truncated to int. The key uses the position before the entry is
            // read, because the read comes after it on the stack.
            il.Emit(OpCodes.Conv_I4);
            // Example: position 10 and seed 5 give key (10 + 46) ^ 5 = 56 ^ 5 = 61.
            il.Emit(OpCodes.Ldc_I4, 46);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Xor);
            il.Emit(OpCodes.Box, typeof(System.Int32));
            il.Emit(OpCodes.Ldloc_3);
            il.Emit(OpCodes.Callvirt, readerRead);
            il.Emit(OpCodes.Callvirt, tableStore);

            il.MarkLabel(loopCondition);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Callvirt, streamPosition);
            il.Emit(OpCodes.Ldloc_2);
            // The loop ends when the position reaches the cached length. A stream that ends early
            // makes the reader throw EndOfStreamException.
            il.Emit(OpCodes.Blt_S, loopBody);

            // Store the table in the application domain and return its key.
            il.MarkLabel(storeTable);
            il.Emit(OpCodes.Call, domainGetter);
            il.Emit(OpCodes.Ldloc_S, 5);
            il.Emit(OpCodes.Ldloc_S, 4);
            // SetData replaces any earlier table stored under the same key.
            il.Emit(OpCodes.Callvirt, domainStore);
            il.Emit(OpCodes.Ldloc_S, 5);
            il.Emit(OpCodes.Ret);

            return method;
        }

        public string Load(Stream source)
        {
            AssemblyName assemblyName = new AssemblyName("AXZ_Assembly");
            Type[] parameterTypes = new Type[] { typeof(AssemblyName), typeof(AssemblyBuilderAccess) };
            // The AssemblyBuilder static overload is tried first, then the AppDomain instance
            // overload. That is why Invoke passes the current domain as the target, which a static
            // call ignores.
            MethodInfo defineAssembly = typeof(AssemblyBuilder).GetMethod("DefineDynamicAssembly", parameterTypes);
            if ((object)defineAssembly == null)
            {
                defineAssembly = typeof(AppDomain).GetMethod("DefineDynamicAssembly", parameterTypes);
            }

            // Run access keeps the assembly in memory only. Each call to Load defines a new
            // assembly.
            AssemblyBuilder assemblyBuilder = (AssemblyBuilder)defineAssembly.Invoke(AppDomain.CurrentDomain, new object[] { assemblyName, AssemblyBuilderAccess.Run });
            TypeBuilder typeBuilder = assemblyBuilder.DefineDynamicModule("bstrd").DefineType("dyntype", TypeAttributes.NotPublic);

            BuildLoaderMethod(typeBuilder);

            Type loaderType = typeBuilder.CreateType();
            // The lookup needs Public and Static because the method was defined with those
            // attributes.
            return (string)loaderType.InvokeMember("System", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, new Object[] { source });
        }
    }
}
