/*
 * Wraps primitive values in nodes that convert on request and supply static arithmetic helpers for
 * 32- and 64-bit integers. ValueNode's default conversions pass the boxed result of GetRawValue to
 * System.Convert, while Int32Value and Int64Value override most of them with plain casts that keep
 * or truncate bits instead of throwing on range. Each static helper reads its operands only
 * through the As* methods, so an operand can be any node that supports the conversion, and each
 * returns a new node. The isUnsigned flag reinterprets both operands as unsigned before the
 * operation, and checkOverflow selects checked arithmetic. Compare encodes its result as flags in
 * an Int32Value.
 */
using System;
using System.Reflection;

public partial class ConvertibleValues
{
    private abstract partial class ValueNode
    {
        protected ValueNode()
        {
        }

        /// <summary>
        /// The write goes to whatever object GetRawValue returns; when that is a freshly boxed
        /// value type, the change lands in that box and is not kept by the node.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo field, object value)
        {
            object target = this.GetRawValue();
            field.SetValue(target, value);
        }

        /// <summary>
        /// A null raw value yields null rather than an empty string; otherwise Convert.ToString
        /// formats with the current culture.
        /// </summary>
        public override string ToString()
        {
            object value = this.GetRawValue();
            if (value == null)
                return null;

            return Convert.ToString(value);
        }

        /// <summary>
        /// NumericValue overrides this to return itself, so only numeric nodes can be used as typed
        /// values and every other node throws.
        /// </summary>
        public virtual NumericValue AsTypedValue()
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The default conversions go through Convert, which throws OverflowException when the
        /// value is out of range and InvalidCastException when it cannot be converted. A null raw
        /// value gives zero.
        /// </summary>
        public virtual ulong AsUInt64()
        {
            return Convert.ToUInt64(this.GetRawValue());
        }

        /// <summary>
        /// The base returns the node itself. Int32Value overrides it to reinterpret its bits as a
        /// UInt32Value.
        /// </summary>
        public virtual ValueNode AsUnsigned()
        {
            return this;
        }

        /// <summary>
        /// The base throws, NumericValue returns TypeCode.Empty, and Int32Value returns
        /// TypeCode.Int32.
        /// </summary>
        public virtual TypeCode GetTypeCode()
        {
            throw new InvalidOperationException();
        }

        public virtual short AsInt16()
        {
            return Convert.ToInt16(this.GetRawValue());
        }

        public virtual bool AsBoolean()
        {
            return Convert.ToBoolean(this.GetRawValue());
        }

        public virtual ushort AsUInt16()
        {
            return Convert.ToUInt16(this.GetRawValue());
        }

        public virtual char AsChar()
        {
            return Convert.ToChar(this.GetRawValue());
        }

        /// <summary>
        /// Only an exact UIntPtr is accepted; Int32Value overrides this to build one from its bits.
        /// </summary>
        public virtual UIntPtr AsUIntPtr()
        {
            object value = this.GetRawValue();
            if (value != null && value.GetType() == typeof(UIntPtr))
                return (UIntPtr)value;

            throw new InvalidOperationException();
        }

        public virtual IntPtr AsIntPtr()
        {
            object value = this.GetRawValue();
            // Only an exact IntPtr is accepted. Null or any other type throws.
            if (value != null && value.GetType() == typeof(IntPtr))
                return (IntPtr)value;

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Int64Value overrides this; other nodes throw.
        /// </summary>
        public virtual unsafe void* AsPointer()
        {
            throw new InvalidOperationException();
        }

        public virtual double AsDouble()
        {
            return Convert.ToDouble(this.GetRawValue());
        }

        public virtual sbyte AsSByte()
        {
            return Convert.ToSByte(this.GetRawValue());
        }

        public virtual float AsSingle()
        {
            return Convert.ToSingle(this.GetRawValue());
        }

        public virtual object ConvertToType(Type targetType, bool isUnsigned)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// This is the single source for every default conversion, ToString and GetValueType.
        /// </summary>
        public abstract object GetRawValue();

        public abstract ValueNode Dereference();

        /// <summary>
        /// A null raw value makes the GetType call throw NullReferenceException.
        /// </summary>
        public virtual Type GetValueType()
        {
            return this.GetRawValue().GetType();
        }

        /// <summary>
        /// Nodes that do not override Assign are read-only and throw.
        /// </summary>
        public virtual void Assign(object value)
        {
            throw new InvalidOperationException();
        }

        public virtual int AsInt32()
        {
            return Convert.ToInt32(this.GetRawValue());
        }

        public virtual long AsInt64()
        {
            return Convert.ToInt64(this.GetRawValue());
        }

        public virtual uint AsUInt32()
        {
            return Convert.ToUInt32(this.GetRawValue());
        }

        public virtual byte AsByte()
        {
            return Convert.ToByte(this.GetRawValue());
        }
    }

    /// <summary>
    /// The base class for nodes that AsTypedValue accepts; GetTypeCode answers Empty unless a
    /// subclass gives a concrete code.
    /// </summary>
    private abstract class NumericValue : ValueNode
    {
        public override TypeCode GetTypeCode()
        {
            return TypeCode.Empty;
        }

        public override NumericValue AsTypedValue()
        {
            return this;
        }
    }

    private sealed partial class Int32Value : NumericValue
    {
        /// <summary>
        /// This is the node's only state; Assign replaces it in place, and every arithmetic helper
        /// returns a new node instead.
        /// </summary>
        private int intValue;

        public override UIntPtr AsUIntPtr()
        {
            // In the default unchecked context the cast keeps the bits, so -1 becomes 0xFFFFFFFF
            // rather than throwing.
            return new UIntPtr((uint)this.intValue);
        }

        public override object GetRawValue()
        {
            return this.intValue;
        }

        /// <summary>
        /// The bits are reinterpreted, not range-checked: -1 becomes 4294967295.
        /// </summary>
        public override ValueNode AsUnsigned()
        {
            return new UInt32Value((uint)this.intValue);
        }

        // Result flags: 2 = equal, 4 = less, 8 = greater.
        public static ValueNode Compare(ValueNode left, ValueNode right, bool isUnsigned)
        {
            // The mode changes the ordering. For -1 against 1, unsigned mode compares 4294967295
            // with 1 and sets 8, while signed mode sets 4.
            int result;
            if (isUnsigned)
            {
                uint leftValue = left.AsUInt32();
                uint rightValue = right.AsUInt32();
                if (leftValue == rightValue)
                    result = 2;
                else if (leftValue > rightValue)
                    result = 8;
                else
                    result = 4;
            }
            else
            {
                int leftValue = left.AsInt32();
                int rightValue = right.AsInt32();
                if (leftValue == rightValue)
                    result = 2;
                else if (leftValue > rightValue)
                    result = 8;
                else
                    result = 4;
            }

            return new Int32Value(result);
        }

        public override int AsInt32()
        {
            return this.intValue;
        }

        /// <summary>
        /// Any nonzero value is true, so no Convert call is needed.
        /// </summary>
        public override bool AsBoolean()
        {
            return this.intValue != 0;
        }

        public static ValueNode Negate(ValueNode value)
        {
            // In the default unchecked context, negating int.MinValue wraps back to int.MinValue.
            return new Int32Value(-value.AsInt32());
        }

        /// <summary>
        /// With isUnsigned and checkOverflow, 1 minus 2 throws OverflowException. Unchecked, the
        /// difference wraps to 0xFFFFFFFF and is stored as -1.
        /// </summary>
        public static ValueNode Subtract(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint leftValue = left.AsUInt32();
                uint rightValue = right.AsUInt32();
                uint difference = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                result = (int)difference;
            }
            else
            {
                int leftValue = left.AsInt32();
                int rightValue = right.AsInt32();
                result = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
            }

            return new Int32Value(result);
        }

        /// <summary>
        /// Returns a fresh copy, so Assign on the result leaves this node unchanged.
        /// </summary>
        public override ValueNode Dereference()
        {
            return new Int32Value(this.intValue);
        }

        /// <summary>
        /// The value is truncated to its low 16 bits: 65537 becomes 1.
        /// </summary>
        public override ushort AsUInt16()
        {
            return (ushort)this.intValue;
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int32;
        }

        public override float AsSingle()
        {
            // The implicit conversion can round values above 2^24; for example, 16777217 becomes
            // 16777216.
            return this.intValue;
        }

        public static ValueNode BitwiseAnd(ValueNode left, ValueNode right)
        {
            return new Int32Value(left.AsInt32() & right.AsInt32());
        }

        /// <summary>
        /// The unsigned path shifts zeros in: -8, read as 0xFFFFFFF8 and shifted by 1, gives
        /// 0x7FFFFFFC. The signed path copies the sign bit and gives -4. The count is masked to 5
        /// bits, so a shift of 33 acts as 1.
        /// </summary>
        public static ValueNode ShiftRight(ValueNode value, ValueNode shift, bool isUnsigned)
        {
            if (isUnsigned)
            {
                uint unsignedValue = value.AsUInt32();
                int count = shift.AsInt32();
                return new Int32Value((int)(unsignedValue >> (count & 31)));
            }

            int signedValue = value.AsInt32();
            int shiftCount = shift.AsInt32();
            return new Int32Value(signedValue >> (shiftCount & 31));
        }

        public override IntPtr AsIntPtr()
        {
            return new IntPtr(this.intValue);
        }

        public override void Assign(object value)
        {
            // Convert.ToInt32 rounds fractional values to the nearest even integer (2.5 becomes 2)
            // and throws OverflowException when the value is out of the int range.
            this.intValue = Convert.ToInt32(value);
        }

        /// <summary>
        /// A zero divisor throws DivideByZeroException. In the signed path the result takes the
        /// dividend's sign: -7 % 2 is -1, while the unsigned path gives 1.
        /// </summary>
        public static ValueNode Remainder(ValueNode left, ValueNode right, bool isUnsigned)
        {
            if (isUnsigned)
            {
                uint leftValue = left.AsUInt32();
                uint rightValue = right.AsUInt32();
                return new Int32Value((int)(leftValue % rightValue));
            }

            int dividend = left.AsInt32();
            int divisor = right.AsInt32();
            return new Int32Value(dividend % divisor);
        }

        /// <summary>
        /// A left shift produces the same bits for signed and unsigned operands, so there is no
        /// isUnsigned flag. The count is masked to 5 bits.
        /// </summary>
        public static ValueNode ShiftLeft(ValueNode value, ValueNode shift)
        {
            int operand = value.AsInt32();
            int count = shift.AsInt32();
            return new Int32Value(operand << (count & 31));
        }

        public static ValueNode BitwiseOr(ValueNode left, ValueNode right)
        {
            return new Int32Value(left.AsInt32() | right.AsInt32());
        }

        /// <summary>
        /// Two unsigned operands of 65536 overflow 32 bits: with checkOverflow the multiplication
        /// throws, and without it the product wraps to 0.
        /// </summary>
        public static ValueNode Multiply(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint leftValue = left.AsUInt32();
                uint rightValue = right.AsUInt32();
                uint product = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
                result = (int)product;
            }
            else
            {
                int leftValue = left.AsInt32();
                int rightValue = right.AsInt32();
                result = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
            }

            return new Int32Value(result);
        }

        public override uint AsUInt32()
        {
            return (uint)this.intValue;
        }

        public override double AsDouble()
        {
            return this.intValue;
        }

        public override ulong AsUInt64()
        {
            // The value is zero-extended through uint, so -1 gives 4294967295 rather than throwing
            // as the base Convert path would.
            return (uint)this.intValue;
        }

        public static ValueNode Add(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint leftValue = left.AsUInt32();
                uint rightValue = right.AsUInt32();
                uint sum = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
                result = (int)sum;
            }
            else
            {
                int leftValue = left.AsInt32();
                int rightValue = right.AsInt32();
                result = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
            }

            return new Int32Value(result);
        }

        /// <summary>
        /// Flips every bit: 0 becomes -1 and 5 becomes -6.
        /// </summary>
        public static ValueNode OnesComplement(ValueNode value)
        {
            return new Int32Value(~value.AsInt32());
        }

        public override long AsInt64()
        {
            return this.intValue;
        }

        /// <summary>
        /// A zero divisor throws DivideByZeroException. Signed division truncates toward zero (-7 /
        /// 2 is -3), and the unsigned quotient is cast back to int bits.
        /// </summary>
        public static ValueNode Divide(ValueNode left, ValueNode right, bool isUnsigned)
        {
            int result;
            if (isUnsigned)
            {
                uint leftValue = left.AsUInt32();
                uint rightValue = right.AsUInt32();
                result = (int)(leftValue / rightValue);
            }
            else
            {
                int dividend = left.AsInt32();
                int divisor = right.AsInt32();
                result = dividend / divisor;
            }

            return new Int32Value(result);
        }

        public static ValueNode ExclusiveOr(ValueNode left, ValueNode right)
        {
            return new Int32Value(left.AsInt32() ^ right.AsInt32());
        }

        public override short AsInt16()
        {
            return (short)this.intValue;
        }

        public override char AsChar()
        {
            return (char)this.intValue;
        }

        public override byte AsByte()
        {
            return (byte)this.intValue;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)this.intValue;
        }

        public Int32Value(int value)
        {
            this.intValue = value;
        }
    }

    private sealed partial class Int64Value : NumericValue
    {
        /// <summary>
        /// This is the node's only state; every helper returns a new node rather than changing it.
        /// </summary>
        private long longValue;

        public override long AsInt64()
        {
            return this.longValue;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)this.longValue;
        }

        public override IntPtr AsIntPtr()
        {
            // On a 32-bit process the value is first cut to its low 32 bits, because the
            // IntPtr(long) constructor throws there for values out of range. For example,
            // 0x100000005 becomes 5.
            long value;
            if (IntPtr.Size != 4)
                value = this.longValue;
            else
                value = (int)this.longValue;

            return new IntPtr(value);
        }

        // Result flags: 2 = equal, 4 = less, 8 = greater.
        public static ValueNode Compare(ValueNode left, ValueNode right, bool isUnsigned)
        {
            // The operands are 64-bit, but the flags still come back in an Int32Value, as they do
            // from the 32-bit Compare.
            int result;
            if (isUnsigned)
            {
                ulong leftValue = left.AsUInt64();
                ulong rightValue = right.AsUInt64();
                if (leftValue == rightValue)
                    result = 2;
                else if (leftValue > rightValue)
                    result = 8;
                else
                    result = 4;
            }
            else
            {
                long leftValue = left.AsInt64();
                long rightValue = right.AsInt64();
                if (leftValue == rightValue)
                    result = 2;
                else if (leftValue > rightValue)
                    result = 8;
                else
                    result = 4;
            }

            return new Int32Value(result);
        }

        public override short AsInt16()
        {
            return (short)this.longValue;
        }

        public override object GetRawValue()
        {
            return this.longValue;
        }

        public static ValueNode ShiftLeft(ValueNode value, ValueNode shift)
        {
            long operand = value.AsInt64();
            // The count is masked to 6 bits, so a shift of 65 acts as 1.
            int count = shift.AsInt32();
            return new Int64Value(operand << (count & 63));
        }

        /// <summary>
        /// Relies on AsIntPtr, so on a 32-bit process the pointer holds only the low 32 bits.
        /// </summary>
        public override unsafe void* AsPointer()
        {
            return this.AsIntPtr().ToPointer();
        }

        public static ValueNode Divide(ValueNode left, ValueNode right, bool isUnsigned)
        {
            long result;
            if (isUnsigned)
            {
                ulong leftValue = left.AsUInt64();
                ulong rightValue = right.AsUInt64();
                // In unsigned mode the operands are read as ulong, so -1 divided by 2 gives
                // 0x7FFFFFFFFFFFFFFF instead of 0.
                result = (long)(leftValue / rightValue);
            }
            else
            {
                long dividend = left.AsInt64();
                long divisor = right.AsInt64();
                result = dividend / divisor;
            }

            return new Int64Value(result);
        }

        public override char AsChar()
        {
            return (char)this.longValue;
        }

        public static ValueNode BitwiseAnd(ValueNode left, ValueNode right)
        {
            return new Int64Value(left.AsInt64() & right.AsInt64());
        }

        public static ValueNode OnesComplement(ValueNode value)
        {
            return new Int64Value(~value.AsInt64());
        }

        public static ValueNode Multiply(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
        {
            long result;
            if (isUnsigned)
            {
                ulong leftValue = left.AsUInt64();
                ulong rightValue = right.AsUInt64();
                // With checkOverflow, a product that does not fit in 64 bits throws
                // OverflowException; unchecked, it keeps the low 64 bits and is stored as a long.
                ulong product = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
                result = (long)product;
            }
            else
            {
                long leftValue = left.AsInt64();
                long rightValue = right.AsInt64();
                result = checkOverflow ? checked(leftValue * rightValue) : leftValue * rightValue;
            }

            return new Int64Value(result);
        }

        public override bool AsBoolean()
        {
            // Any nonzero value, including a negative one, is true.
            return this.longValue != 0;
        }

        public Int64Value(long value)
        {
            this.longValue = value;
        }
    }
}
