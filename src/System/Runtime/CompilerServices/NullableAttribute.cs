/*
 * Declares three sealed, non-inherited attribute classes. One holds a nullable-context flag, one
 * holds nullable flags per type position, and one holds a module ref-safety rules version. Each
 * stores its constructor argument in a public readonly field. NullableAttribute also provides a
 * static MapCode table lookup that none of the attributes here call.
 */
namespace System.Runtime.CompilerServices
{
    using System;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Text;
    using global::System.Threading;
    
    /// <summary>
    /// Allowed at most once on a class, struct, method, interface or delegate, and not inherited by
    /// derived types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | 
                (AttributeTargets.Struct | 
                (AttributeTargets.Method | 
                (AttributeTargets.Interface | AttributeTargets.Delegate))), AllowMultiple=false, Inherited=false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        /// <summary>
        ///Initializes a new instance of the <see cref="T:System.Runtime.CompilerServices.NullableContextAttribute" /> class.
        ///</summary>
        public NullableContextAttribute(byte flag)
        {
            this.Flag = flag;
        }
    }

    /// <summary>
    /// Covers classes, properties, fields, events, parameters, return values and generic
    /// parameters, at most once on each.
    /// </summary>
    [AttributeUsage(((AttributeTargets.Class | 
                (AttributeTargets.Property | 
                (AttributeTargets.Field | 
                (AttributeTargets.Event | AttributeTargets.Parameter)))) 
                        | (AttributeTargets.ReturnValue | AttributeTargets.GenericParameter)), AllowMultiple=false, Inherited=false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;
        
        /// <summary>
        ///Initializes a new instance of the <see cref="T:System.Runtime.CompilerServices.NullableAttribute" /> class.
        ///</summary>
        public NullableAttribute(byte flag)
        {
            // The single-byte form wraps its flag in a one-element array, so NullableFlags is set
            // by either constructor.
            this.NullableFlags = new byte[] {
                    flag};
        }
        
        /// <summary>
        ///Initializes a new instance of the <see cref="T:System.Runtime.CompilerServices.NullableAttribute" /> class.
        ///</summary>
        public NullableAttribute(byte[] flags)
        {
            // The caller's array reference is stored directly, so later changes to that array show
            // through NullableFlags.
            this.NullableFlags = flags;
        }

        /// <summary>
        /// Returns the paired value for the seven listed codes and -1 for any other; for example,
        /// MapCode(138) gives 27 and MapCode(0) gives -1. No listed code maps to -1, so -1 marks an
        /// unlisted code.
        /// </summary>
        internal static int MapCode(int code)
        {
            switch (code)
            {
                case 131:
                    return -252;
                case 132:
                    return -20;
                case 138:
                    return 27;
                case 142:
                    return -8;
                case 144:
                    return -15;
                case 146:
                    return -17;
                case 150:
                    return 6;
                default:
                    return -1;
            }
        }
    }
    
    /// <summary>
    /// Applies only to modules, at most once each, and carries an integer version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple=false, Inherited=false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;
        
        /// <summary>
        ///Initializes a new instance of the <see cref="T:System.Runtime.CompilerServices.RefSafetyRulesAttribute" /> class.
        ///</summary>
        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}
