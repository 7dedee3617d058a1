/*
 * Builds a SHA-256 fingerprint of a method's IL body in which the 4-byte metadata tokens are
 * zeroed and replaced by resolved symbolic names. The digest therefore follows what the code
 * references rather than the module's token numbers. Digest walks the opcodes using a table built
 * from OpCodes and records each token operand's offset and name. It then hashes the method
 * signature, locals, exception clauses, the abstracted IL bytes and the symbols. Any malformed IL,
 * unsupported operand or resolution error yields null instead of a digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;

namespace InstaPort.Core
{
    public static class MethodBodyContract
    {
        /// <summary>
        /// Keys are the opcode value cast to ushort, so two-byte opcodes appear as 0xFE00 plus the
        /// second byte. GroupBy keeps the first field when several names share a value.
        /// </summary>
        private static readonly Dictionary<ushort, OpCode> codes = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(OpCode)).Select(f => (OpCode)f.GetValue(null))
            .GroupBy(o => (ushort)o.Value).ToDictionary(g => g.Key, g => g.First());

        /// <summary>
        /// Produces a name that carries assembly, type, generic arguments and array shape. For
        /// example, List&lt;int&gt; becomes
        /// core::System.Collections.Generic.List`1&lt;core::System.Int32&gt;.
        /// </summary>
        private static string TypeName(Type type)
        {
            if (type == null) return "void";
            if (type.IsByRef) return TypeName(type.GetElementType()) + "&";
            if (type.IsPointer) return TypeName(type.GetElementType()) + "*";
            // A rank-1 array that is not the single-dimension vector type gets "[*]". Rank 3 gets
            // "[,,]".
            if (type.IsArray) return TypeName(type.GetElementType()) + "[" +
                (type.GetArrayRank() == 1 && type != type.GetElementType().MakeArrayType()
                    ? "*" : new string(',', type.GetArrayRank() - 1)) + "]";
            // Generic parameters are written by position: "!0" for a type parameter and "!!0" for
            // a method parameter.
            if (type.IsGenericParameter) return (type.DeclaringMethod == null ? "!" : "!!")
                + type.GenericParameterPosition;
            Type definition = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            string assembly = definition.Assembly == typeof(object).Assembly
                ? "core" : definition.Assembly.GetName().Name;
            return assembly + "::" + definition.FullName + (type.IsGenericType
                ? "<" + string.Join(",", type.GetGenericArguments().Select(TypeName).ToArray()) + ">" : "");
        }

        /// <summary>
        /// Writes a kind prefix plus the full signature. Any member that is not a type, field or
        /// method throws, and Digest's catch turns that into null.
        /// </summary>
        private static string MemberName(MemberInfo member)
        {
            if (member is Type) return "type:" + TypeName((Type)member);
            if (member is FieldInfo) { FieldInfo f = (FieldInfo)member; return "field:" +
                TypeName(f.DeclaringType) + ":" + f.Name + ":" + TypeName(f.FieldType) + ":" + f.IsStatic; }
            if (member is MethodBase) { MethodBase m = (MethodBase)member; return "method:" +
                TypeName(m.DeclaringType) + ":" + m.Name + (m.IsGenericMethod
                ? "<" + string.Join(",", m.GetGenericArguments().Select(TypeName).ToArray()) + ">" : "") +
                "(" + string.Join(",", m.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray()) + "):" +
                TypeName((m as MethodInfo)?.ReturnType) + ":" + m.IsStatic + ":" + (int)m.CallingConvention; }
            throw new NotSupportedException("Unknown metadata member");
        }

        public static string Digest(MethodBase method)
        {
            try
            {
                MethodBody body = method?.GetMethodBody();
                byte[] il = body?.GetILAsByteArray();
                // Bodies that are empty, absent or over 1,000,000 bytes produce no digest.
                if (il == null || il.Length == 0 || il.Length > 1000000) return null;
                // Token bytes are zeroed in the copy, so the original IL can still be read during
                // the scan.
                byte[] abstractBytes = (byte[])il.Clone();
                List<KeyValuePair<int, string>> symbols = new List<KeyValuePair<int, string>>();
                // The generic arguments of the declaring type and the method are passed to
                // ResolveMember so that tokens in generic contexts resolve.
                Type[] typeArguments = method.DeclaringType?.IsGenericType == true
                    ? method.DeclaringType.GetGenericArguments() : null;
                Type[] methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : null;
                for (int i = 0; i < il.Length;)
                {
                    ushort code = il[i++];
                    // The 0xFE prefix takes the next byte to form a two-byte opcode. A prefix at
                    // the very end is truncated IL.
                    if (code == 0xfe) { if (i == il.Length) return null; code = (ushort)(0xfe00 | il[i++]); }
                    OpCode op;
                    if (!codes.TryGetValue(code, out op)) return null;
                    int size;
                    switch (op.OperandType)
                    {
                        case OperandType.InlineNone: size = 0; break;
                        case OperandType.ShortInlineBrTarget:
                        case OperandType.ShortInlineI:
                        case OperandType.ShortInlineVar: size = 1; break;
                        case OperandType.InlineVar: size = 2; break;
                        case OperandType.InlineBrTarget:
                        case OperandType.InlineI:
                        case OperandType.ShortInlineR: size = 4; break;
                        case OperandType.InlineI8:
                        case OperandType.InlineR: size = 8; break;
                        case OperandType.InlineSwitch:
                            if (i + 4 > il.Length) return null;
                            int count = BitConverter.ToInt32(il, i);
                            // The count is bounded by the bytes left, so `count * 4` cannot
                            // overflow and the targets fit. For example, 3 targets give an operand
                            // size of 16.
                            if (count < 0 || count > (il.Length - i - 4) / 4) return null;
                            size = 4 + count * 4; break;
                        case OperandType.InlineField:
                        case OperandType.InlineMethod:
                        case OperandType.InlineString:
                        case OperandType.InlineTok:
                        case OperandType.InlineType:
                            size = 4;
                            if (i + size > il.Length) return null;
                            int token = BitConverter.ToInt32(il, i);
                            // String tokens become their literal text. Other tokens become
                            // MemberName output, so the same member under a different token number
                            // hashes the same.
                            string name = op.OperandType == OperandType.InlineString
                                ? "string:" + method.Module.ResolveString(token)
                                : MemberName(method.Module.ResolveMember(token, typeArguments, methodArguments));
                            symbols.Add(new KeyValuePair<int, string>(i, name));
                            Array.Clear(abstractBytes, i, size);
                            break;
                        // Any other operand type, such as a signature operand, makes the whole
                        // digest null.
                        default: return null;
                    }
                    // This catches operands that run past the end of the IL.
                    if (size > il.Length - i) return null;
                    i += size;
                }
                using (MemoryStream metadata = new MemoryStream())
                {
                    // The writer is disposed before the hash is taken, so all of its output is in
                    // the stream by then. leaveOpen keeps `metadata` open.
                    using (BinaryWriter writer = new BinaryWriter(metadata, Encoding.UTF8, true))
                    {
                        // The fixed tag is hashed first, so a different tag string would give a
                        // different digest.
                        writer.Write("InstaPort.MethodContract.v1");
                        writer.Write(MemberName(method));
                        writer.Write(body.InitLocals); writer.Write(body.LocalVariables.Count);
                        foreach (LocalVariableInfo local in body.LocalVariables) { writer.Write(TypeName(local.LocalType)); writer.Write(local.IsPinned); }
                        writer.Write(body.ExceptionHandlingClauses.Count);
                        foreach (ExceptionHandlingClause c in body.ExceptionHandlingClauses)
                        { writer.Write((int)c.Flags); writer.Write(c.TryOffset); writer.Write(c.TryLength);
                          writer.Write(c.HandlerOffset); writer.Write(c.HandlerLength);
                          // A typed catch clause adds its catch type and a filter clause adds its
                          // filter offset. Finally and fault clauses write only offsets and
                          // lengths.
                          if (c.Flags == ExceptionHandlingClauseOptions.Clause) writer.Write(TypeName(c.CatchType));
                          if (c.Flags == ExceptionHandlingClauseOptions.Filter) writer.Write(c.FilterOffset); }
                        writer.Write(abstractBytes.Length); writer.Write(abstractBytes);
                        // Symbols are in ascending offset order because they were added during the
                        // forward scan.
                        writer.Write(symbols.Count);
                        foreach (KeyValuePair<int, string> symbol in symbols)
                        { writer.Write(symbol.Key); writer.Write(symbol.Value); }
                    }
                    // The result is 64 lowercase hex characters with no dashes.
                    using (SHA256 sha = SHA256.Create())
                        return BitConverter.ToString(sha.ComputeHash(metadata.ToArray()))
                            .Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception) { return null; }
        }
    }
}
