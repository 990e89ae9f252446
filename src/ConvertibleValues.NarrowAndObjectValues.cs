/*
 * Wraps single values of many kinds (double, string, narrow and unsigned integers, bool, char,
 * object references and boxed pointers) as nodes, each holding one private field. Every node
 * converts its field to other primitive types with plain casts, which in an unchecked context wrap
 * integers and truncate doubles. Assign converts an incoming object into the field's type,
 * Dereference hands back a fresh node holding the same value, and GetRawValue returns the field
 * boxed. Narrow integer, bool and char nodes widen to Int32Value through AsTypedValue, while
 * UInt64Value widens to Int64Value. DoubleValue and ObjectValue also offer static arithmetic and
 * comparison helpers that return new nodes, and PointerValue forwards its numeric conversions to
 * an inner UIntPtrValue built from the unboxed address.
 */
using System;
using System.Reflection;

public partial class ConvertibleValues
{
    private sealed partial class DoubleValue : NumericValue
    {
        public static ValueNode Multiply(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
        {
            // When isUnsigned is set, each operand is first passed through AsUnsigned, and
            // AsDouble is then taken from that result rather than from the original node.
            double leftValue = (isUnsigned ? left.AsUnsigned() : left).AsDouble();
            double rightValue = (isUnsigned ? right.AsUnsigned() : right).AsDouble();
            double product;
            if (!checkOverflow)
            {
                // Operands are not modified; the product always lands in a newly created node.
                product = leftValue * rightValue;
            }
            else
            {
                product = checked(leftValue * rightValue);
            }
            return new DoubleValue(product);
        }

        public static ValueNode Divide(ValueNode left, ValueNode right, bool isUnsigned)
        {
            double leftValue = (isUnsigned ? left.AsUnsigned() : left).AsDouble();
            double rightValue = (isUnsigned ? right.AsUnsigned() : right).AsDouble();
            // Double division never throws: 1.0 / 0.0 gives PositiveInfinity and 0.0 / 0.0 gives
            // NaN, and either is stored as is.
            return new DoubleValue(leftValue / rightValue);
        }

        public override char AsChar()
        {
            // Goes through ushort so the fraction is dropped before the code unit is formed, e.g.
            // 65.9 becomes 65, which is 'A'.
            return (char)(ushort)doubleValue;
        }

        // Result flags: 2 = equal, 4 = less or unordered, 8 = greater.
        public static ValueNode Compare(ValueNode left, ValueNode right, bool isUnsigned)
        {
            double leftValue = (isUnsigned ? left.AsUnsigned() : left).AsDouble();
            double rightValue = (isUnsigned ? right.AsUnsigned() : right).AsDouble();
            int result;
            // -0.0 and 0.0 compare equal here, giving 2; for 3.0 against 2.0 the next test yields
            // 8, and for 1.0 against NaN both tests fail, giving 4.
            if (leftValue == rightValue)
            {
                result = 2;
            }
            else if (leftValue > rightValue)
            {
                result = 8;
            }
            else
            {
                result = 4;
            }
            return new Int32Value(result);
        }

        public override byte AsByte()
        {
            // The fraction is dropped toward zero, so 200.9 gives 200 and -0.5 gives 0.
            return (byte)doubleValue;
        }

        public override int AsInt32()
        {
            return (int)doubleValue;
        }

        public static ValueNode Negate(ValueNode value)
        {
            // Operands are never read as unsigned here, unlike in Multiply and Divide. Negating 0.0
            // yields -0.0.
            return new DoubleValue(-value.AsDouble());
        }

        public override UIntPtr AsUIntPtr()
        {
            ulong result;
            // On a 64-bit process the full ulong range is kept; on a 32-bit process the value goes
            // through uint first, because new UIntPtr(ulong) throws OverflowException there when
            // the value exceeds uint.MaxValue.
            if (IntPtr.Size != 4)
            {
                result = (ulong)doubleValue;
            }
            else
            {
                result = (uint)doubleValue;
            }
            return new UIntPtr(result);
        }

        public override uint AsUInt32()
        {
            return (uint)doubleValue;
        }

        public override float AsSingle()
        {
            return (float)doubleValue;
        }

        public override ValueNode Dereference()
        {
            // A fresh node is returned so that a later Assign on either node leaves the other
            // unchanged.
            return new DoubleValue(doubleValue);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Double;
        }

        public override IntPtr AsIntPtr()
        {
            long result;
            // On a 32-bit process the value is narrowed to int first, because new IntPtr(long)
            // throws OverflowException there when the value falls outside the int range.
            if (IntPtr.Size == 4)
            {
                result = (int)doubleValue;
            }
            else
            {
                result = (long)doubleValue;
            }
            return new IntPtr(result);
        }

        public override long AsInt64()
        {
            return (long)doubleValue;
        }

        public override ushort AsUInt16()
        {
            return (ushort)doubleValue;
        }

        public override void Assign(object value)
        {
            // This is an unboxing cast, so only a boxed double is accepted; a boxed int or float
            // throws InvalidCastException instead of being converted.
            doubleValue = (double)value;
        }

        public DoubleValue(double value)
        {
            doubleValue = value;
        }
    }

    /// <summary>
    /// Holds a string reference that may be null; nullness, not content, decides its boolean value.
    /// </summary>
    private sealed class StringNode : NumericValue
    {
        private string text;

        public override void Assign(object value)
        {
            // The null test keeps null as null, since Convert.ToString on a null object returns an
            // empty string, which would make AsBoolean report true.
            text = value == null ? null : Convert.ToString(value);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public override ValueNode Dereference()
        {
            // Strings are immutable, so sharing the reference with the new node is enough for a
            // later Assign on one node to leave the other unchanged.
            return new StringNode(text);
        }

        public override object GetRawValue()
        {
            return text;
        }

        public override string ToString()
        {
            return text;
        }

        public override bool AsBoolean()
        {
            // An empty string still counts as true; only null gives false.
            return text != null;
        }

        public StringNode(string text)
        {
            this.text = text;
        }
    }

    private sealed partial class Int16Value : ValueNode
    {
        private short shortValue;

        public override object GetRawValue()
        {
            return shortValue;
        }

        public override int AsInt32()
        {
            return shortValue;
        }

        public override ushort AsUInt16()
        {
            // Keeps the bit pattern, so -1 becomes 65535.
            return (ushort)shortValue;
        }

        public override uint AsUInt32()
        {
            return (uint)shortValue;
        }

        public override NumericValue AsTypedValue()
        {
            // Sign-extends into the Int32Value, so -5 stays -5.
            return new Int32Value(AsInt32());
        }

        public override sbyte AsSByte()
        {
            // Keeps only the low byte, so 200 becomes -56.
            return (sbyte)shortValue;
        }

        public override void Assign(object value)
        {
            // Convert.ToInt16 throws OverflowException for values outside -32768..32767 and rounds
            // fractional doubles to the nearest integer, with ties going to the even one.
            shortValue = Convert.ToInt16(value);
        }

        public override byte AsByte()
        {
            // Keeps only the low byte, so 300 becomes 44.
            return (byte)shortValue;
        }

        public override ValueNode Dereference()
        {
            return new Int16Value(shortValue);
        }

        public override short AsInt16()
        {
            return shortValue;
        }

        public Int16Value(short value)
        {
            shortValue = value;
        }
    }

    private sealed partial class UInt16Value : ValueNode
    {
        private ushort ushortValue;

        public override NumericValue AsTypedValue()
        {
            return new Int32Value(AsInt32());
        }

        public override int AsInt32()
        {
            return ushortValue;
        }

        public override void Assign(object value)
        {
            ushortValue = Convert.ToUInt16(value);
        }

        public override uint AsUInt32()
        {
            return ushortValue;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)ushortValue;
        }

        public override short AsInt16()
        {
            // Keeps the bit pattern, so 40000 becomes -25536.
            return (short)ushortValue;
        }

        public override object GetRawValue()
        {
            return ushortValue;
        }

        public override ValueNode Dereference()
        {
            return new UInt16Value(ushortValue);
        }

        public override ushort AsUInt16()
        {
            return ushortValue;
        }

        public override byte AsByte()
        {
            return (byte)ushortValue;
        }

        public UInt16Value(ushort value)
        {
            ushortValue = value;
        }
    }

    private sealed partial class BoolValue : ValueNode
    {
        private bool boolValue;

        public override NumericValue AsTypedValue()
        {
            return new Int32Value(AsInt32());
        }

        public override int AsInt32()
        {
            // true maps to 1 and false to 0, and AsTypedValue carries this into an Int32Value.
            return boolValue ? 1 : 0;
        }

        public override ValueNode Dereference()
        {
            return new BoolValue(boolValue);
        }

        public override object GetRawValue()
        {
            return boolValue;
        }

        public override void Assign(object value)
        {
            // Convert.ToBoolean maps nonzero numbers to true and parses strings such as "True" or
            // "false"; other strings throw FormatException.
            boolValue = Convert.ToBoolean(value);
        }

        public BoolValue(bool value)
        {
            boolValue = value;
        }
    }

    /// <summary>
    /// Holds a UTF-16 code unit and exposes it as its numeric value, e.g. 'A' as 65.
    /// </summary>
    private sealed class CharValue : ValueNode
    {
        private char charValue;

        public override ushort AsUInt16()
        {
            return charValue;
        }

        public override int AsInt32()
        {
            return charValue;
        }

        public override NumericValue AsTypedValue()
        {
            return new Int32Value(AsInt32());
        }

        public override short AsInt16()
        {
            return (short)charValue;
        }

        public override byte AsByte()
        {
            return (byte)charValue;
        }

        public override void Assign(object value)
        {
            // Convert.ToChar takes a one-character string or an integer code within 0..65535;
            // longer strings and out-of-range numbers throw.
            charValue = Convert.ToChar(value);
        }

        public override ValueNode Dereference()
        {
            return new CharValue(charValue);
        }

        public override object GetRawValue()
        {
            return charValue;
        }

        public override uint AsUInt32()
        {
            return charValue;
        }

        public override sbyte AsSByte()
        {
            // Keeps only the low byte as signed, so 'é' (233) becomes -23.
            return (sbyte)charValue;
        }

        public CharValue(char value)
        {
            charValue = value;
        }
    }

    private sealed partial class ByteValue : ValueNode
    {
        private byte byteValue;

        public override ValueNode Dereference()
        {
            return new ByteValue(byteValue);
        }

        public override short AsInt16()
        {
            // Zero-extends, so every byte value 0..255 keeps its value in the wider types.
            return byteValue;
        }

        public override void Assign(object value)
        {
            byteValue = Convert.ToByte(value);
        }

        public override int AsInt32()
        {
            return byteValue;
        }

        public override Type GetValueType()
        {
            return typeof(byte);
        }

        public override object GetRawValue()
        {
            return byteValue;
        }

        public override NumericValue AsTypedValue()
        {
            return new Int32Value(AsInt32());
        }

        public override ushort AsUInt16()
        {
            return byteValue;
        }

        public override sbyte AsSByte()
        {
            // Reinterprets the bits, so 255 becomes -1.
            return (sbyte)byteValue;
        }

        public override uint AsUInt32()
        {
            return byteValue;
        }

        public override byte AsByte()
        {
            return byteValue;
        }

        public ByteValue(byte value)
        {
            byteValue = value;
        }
    }

    private sealed partial class SByteValue : ValueNode
    {
        private sbyte sbyteValue;

        public override NumericValue AsTypedValue()
        {
            return new Int32Value(AsInt32());
        }

        public override ValueNode Dereference()
        {
            return new SByteValue(sbyteValue);
        }

        public override int AsInt32()
        {
            return sbyteValue;
        }

        public override short AsInt16()
        {
            return sbyteValue;
        }

        public override object GetRawValue()
        {
            return sbyteValue;
        }

        public override byte AsByte()
        {
            // Keeps the bit pattern, so -1 becomes 255; AsUInt32 and AsUInt16 sign-extend first,
            // turning -1 into 4294967295 and 65535.
            return (byte)sbyteValue;
        }

        public override sbyte AsSByte()
        {
            return sbyteValue;
        }

        public override uint AsUInt32()
        {
            return (uint)sbyteValue;
        }

        public override void Assign(object value)
        {
            sbyteValue = Convert.ToSByte(value);
        }

        public override ushort AsUInt16()
        {
            return (ushort)sbyteValue;
        }

        public SByteValue(sbyte value)
        {
            sbyteValue = value;
        }
    }

    private sealed class UInt32Value : ValueNode
    {
        private uint uintValue;

        public override NumericValue AsTypedValue()
        {
            // AsInt32 reinterprets the bits, so uint.MaxValue becomes an Int32Value of -1.
            return new Int32Value(AsInt32());
        }

        public override ValueNode Dereference()
        {
            return new UInt32Value(uintValue);
        }

        public override byte AsByte()
        {
            return (byte)uintValue;
        }

        public override int AsInt32()
        {
            // Values above int.MaxValue come out negative, e.g. 3000000000 becomes -1294967296.
            return (int)uintValue;
        }

        public override Type GetValueType()
        {
            return typeof(uint);
        }

        public override uint AsUInt32()
        {
            return uintValue;
        }

        public override object GetRawValue()
        {
            return uintValue;
        }

        public override void Assign(object value)
        {
            uintValue = Convert.ToUInt32(value);
        }

        public override sbyte AsSByte()
        {
            return (sbyte)uintValue;
        }

        public override ushort AsUInt16()
        {
            return (ushort)uintValue;
        }

        public override short AsInt16()
        {
            return (short)uintValue;
        }

        public UInt32Value(uint value)
        {
            uintValue = value;
        }
    }

    private sealed partial class UInt64Value : ValueNode
    {
        private ulong ulongValue;

        public override Type GetValueType()
        {
            return typeof(ulong);
        }

        public override ValueNode Dereference()
        {
            return new UInt64Value(ulongValue);
        }

        public override byte AsByte()
        {
            return (byte)ulongValue;
        }

        public override int AsInt32()
        {
            return (int)ulongValue;
        }

        public override uint AsUInt32()
        {
            return (uint)ulongValue;
        }

        public override long AsInt64()
        {
            // Values above long.MaxValue come out negative, so ulong.MaxValue becomes -1, and
            // AsTypedValue carries that into the Int64Value.
            return (long)ulongValue;
        }

        public override short AsInt16()
        {
            return (short)ulongValue;
        }

        public override ulong AsUInt64()
        {
            return ulongValue;
        }

        public override NumericValue AsTypedValue()
        {
            return new Int64Value(AsInt64());
        }

        public override sbyte AsSByte()
        {
            return (sbyte)ulongValue;
        }

        public override void Assign(object value)
        {
            ulongValue = Convert.ToUInt64(value);
        }

        public override object GetRawValue()
        {
            return ulongValue;
        }

        public override ushort AsUInt16()
        {
            return (ushort)ulongValue;
        }

        public UInt64Value(ulong value)
        {
            ulongValue = value;
        }
    }

    /// <summary>
    /// Holds an arbitrary object reference with no conversion on assignment.
    /// </summary>
    private sealed class ObjectValue : NumericValue
    {
        private object objectValue;

        // Result flags: 2 = same reference, 4 = different, 8 = right side is null.
        public static ValueNode Compare(ValueNode left, ValueNode right)
        {
            object leftValue = left.GetRawValue();
            object rightValue = right.GetRawValue();
            int result;
            // Both sides are typed object, so == compares references: two separate boxes of 5 give
            // 4, two nulls give 2, a null left with a non-null right gives 4, and only a non-null
            // left with a null right reaches 8.
            if (leftValue == rightValue)
            {
                result = 2;
            }
            else if (rightValue != null)
            {
                result = 4;
            }
            else
            {
                result = 8;
            }
            return new Int32Value(result);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public override Type GetValueType()
        {
            return typeof(object);
        }

        public override bool AsBoolean()
        {
            // Only nullness counts; a boxed false or 0 still yields true.
            return objectValue != null;
        }

        public override void Assign(object value)
        {
            objectValue = value;
        }

        public override ValueNode Dereference()
        {
            // The new node refers to the same object, so changes made inside that object are
            // visible through both nodes, while Assign on either node replaces only its own field.
            return new ObjectValue(objectValue);
        }

        public override object GetRawValue()
        {
            return objectValue;
        }

        public ObjectValue(object value)
        {
            objectValue = value;
        }
    }

    private sealed partial class PointerValue : NumericValue
    {
        /// <summary>
        /// Holds the unboxed address. The numeric conversions and ConvertToType forward to it,
        /// while AsBoolean and GetRawValue use boxedObject instead.
        /// </summary>
        private ValueNode inner;
        private Type targetType;
        private object boxedObject;

        public override uint AsUInt32()
        {
            return inner.AsUInt32();
        }

        public override ushort AsUInt16()
        {
            return inner.AsUInt16();
        }

        public override bool AsBoolean()
        {
            return boxedObject != null;
        }

        public override long AsInt64()
        {
            return inner.AsInt64();
        }

        public override UIntPtr AsUIntPtr()
        {
            return inner.AsUIntPtr();
        }

        public override ValueNode Dereference()
        {
            // Builds the copy from the same boxed pointer, so its address is unboxed again rather
            // than copied from inner.
            return new PointerValue(boxedObject, targetType);
        }

        public override object ConvertToType(Type type, bool isUnsigned)
        {
            return inner.ConvertToType(type, isUnsigned);
        }

        public override TypeCode GetTypeCode()
        {
            // Reports the unsigned integer type whose width matches the process pointer size, 32
            // bits or 64 bits.
            if (IntPtr.Size != 4)
            {
                return TypeCode.UInt64;
            }
            return TypeCode.UInt32;
        }

        public override object GetRawValue()
        {
            return boxedObject;
        }

        public override Type GetValueType()
        {
            return targetType;
        }

        public override IntPtr AsIntPtr()
        {
            return inner.AsIntPtr();
        }

        public unsafe PointerValue(object boxedObject, Type targetType)
        {
            // A null boxed pointer is held as address zero.
            this.boxedObject = boxedObject;
            this.targetType = targetType;
            // Pointer.Unbox returns a void*, hence the unsafe constructor; it throws
            // ArgumentException if boxedObject is not a System.Reflection.Pointer.
            inner = new UIntPtrValue(boxedObject == null ? UIntPtr.Zero : new UIntPtr(Pointer.Unbox(boxedObject)));
        }
    }
}
