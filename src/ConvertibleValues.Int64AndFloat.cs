using System;

public partial class ConvertibleValues
{
	private sealed partial class Int64Value : NumericValue
	{
		public override ulong AsUInt64() { return (ulong)longValue; }

		public static ValueNode ShiftRight(ValueNode lhs, ValueNode rhs, bool unsigned_operands)
		{
			if (unsigned_operands)
			{
				ulong value_ = lhs.AsUInt64();
				int count = rhs.AsInt32();
				// The unsigned path shifts in zeros and the signed path below copies the sign bit.
				// For example, -8 >> 1 gives 0x7FFFFFFFFFFFFFFC here but -4 there. Masking keeps
				// the count in 0..63, so a count of 65 shifts by 1.
				return new Int64Value((long)(value_ >> (count & 63)));
			}
			long signed_value = lhs.AsInt64();
			int shift = rhs.AsInt32();
			return new Int64Value(signed_value >> (shift & 63));
		}

		public override TypeCode GetTypeCode() { return TypeCode.Int64; }
		public override byte AsByte() { return (byte)longValue; }
		public override ushort AsUInt16() { return (ushort)longValue; }
		public override double AsDouble() { return longValue; }
		/// <summary>
		/// This reinterprets the bits rather than converting the value, so -1 becomes
		/// 18446744073709551615.
		/// </summary>
		public override ValueNode AsUnsigned() { return new UInt64Value((ulong)longValue); }
		public override float AsSingle() { return longValue; }

		public static ValueNode BitwiseOr(ValueNode lhs, ValueNode rhs)
		{
			return new Int64Value(lhs.AsInt64() | rhs.AsInt64());
		}

		public static ValueNode Remainder(ValueNode lhs, ValueNode rhs, bool unsigned_operands)
		{
			if (unsigned_operands)
			{
				ulong lhs_unsigned = lhs.AsUInt64();
				ulong rhs_unsigned = rhs.AsUInt64();
				// A zero divisor throws DivideByZeroException on either path.
				return new Int64Value((long)(lhs_unsigned % rhs_unsigned));
			}
			long lhs_ = lhs.AsInt64();
			long rhs_ = rhs.AsInt64();
			return new Int64Value(lhs_ % rhs_);
		}

		/// <summary>
		/// Convert.ToInt64 rounds fractional inputs to the nearest even integer, so 2.5 gives 2 and
		/// 3.5 gives 4. Values out of the long range throw.
		/// </summary>
		public override void Assign(object rhs) { longValue = Convert.ToInt64(rhs); }

		public override UIntPtr AsUIntPtr()
		{
			// On a 32-bit process only the low 32 bits are kept, zero-extended, so the UIntPtr
			// constructor accepts the value. For example, -1 becomes 0xFFFFFFFF.
			long value_ = UIntPtr.Size == 4 ? (uint)longValue : longValue;
			return new UIntPtr((ulong)value_);
		}

		public static ValueNode BitwiseXor(ValueNode lhs, ValueNode rhs)
		{
			return new Int64Value(lhs.AsInt64() ^ rhs.AsInt64());
		}

		public static ValueNode Subtract(ValueNode lhs, ValueNode rhs, bool checked_arithmetic, bool unsigned_operands)
		{
			long result;
			if (unsigned_operands)
			{
				ulong lhs_unsigned = lhs.AsUInt64();
				ulong rhs_unsigned = rhs.AsUInt64();
				// When checked, a result below zero throws OverflowException. Unchecked, 1 - 2
				// wraps to ulong.MaxValue, which is stored as -1.
				result = (long)(checked_arithmetic ? checked(lhs_unsigned - rhs_unsigned) : unchecked(lhs_unsigned - rhs_unsigned));
			}
			else
			{
				long lhs_ = lhs.AsInt64();
				long rhs_ = rhs.AsInt64();
				result = checked_arithmetic ? checked(lhs_ - rhs_) : unchecked(lhs_ - rhs_);
			}
			return new Int64Value(result);
		}

		public static ValueNode Add(ValueNode lhs, ValueNode rhs, bool checked_arithmetic, bool unsigned_operands)
		{
			long result;
			if (unsigned_operands)
			{
				ulong lhs_unsigned = lhs.AsUInt64();
				ulong rhs_unsigned = rhs.AsUInt64();
				// Checked unsigned addition throws when the sum passes ulong.MaxValue. Unchecked,
				// it wraps before being stored as a signed bit pattern.
				result = (long)(checked_arithmetic ? checked(lhs_unsigned + rhs_unsigned) : unchecked(lhs_unsigned + rhs_unsigned));
			}
			else
			{
				long lhs_ = lhs.AsInt64();
				long rhs_ = rhs.AsInt64();
				result = checked_arithmetic ? checked(lhs_ + rhs_) : unchecked(lhs_ + rhs_);
			}
			return new Int64Value(result);
		}

		public override int AsInt32() { return (int)longValue; }

		public static ValueNode Negate(ValueNode value_)
		{
			return new Int64Value(-value_.AsInt64());
		}

		public override uint AsUInt32() { return (uint)longValue; }
		/// <summary>
		/// This returns a fresh instance, so a later Assign on the result leaves this value
		/// unchanged.
		/// </summary>
		public override ValueNode Dereference() { return new Int64Value(longValue); }
	}

	private sealed partial class FloatValue : NumericValue
	{
		private float floatValue;

		public static ValueNode Negate(ValueNode value_) { return new FloatValue(-value_.AsSingle()); }

		public override double AsDouble() { return floatValue; }

		public static ValueNode Add(ValueNode lhs, ValueNode rhs, bool checked_arithmetic, bool unsigned_operands)
		{
			// With unsigned operands, an Int64Value is read through AsUnsigned as its unsigned bit
			// pattern, so -1 counts as about 1.8e19.
			float lhs_ = (unsigned_operands ? lhs.AsUnsigned() : lhs).AsSingle();
			float rhs_ = (unsigned_operands ? rhs.AsUnsigned() : rhs).AsSingle();
			return new FloatValue(lhs_ + rhs_);
		}

		public override sbyte AsSByte() { return (sbyte)floatValue; }
		public override ValueNode Dereference() { return new FloatValue(floatValue); }
		public override long AsInt64() { return (long)floatValue; }
		public override TypeCode GetTypeCode() { return TypeCode.Single; }
		public override object GetRawValue() { return floatValue; }
		/// <summary>
		/// Any nonzero value gives true, and NaN does too.
		/// </summary>
		public override bool AsBoolean() { return Convert.ToBoolean(floatValue); }
		public override void Assign(object rhs) { floatValue = Convert.ToSingle(rhs); }
		public override uint AsUInt32() { return (uint)floatValue; }

		public static ValueNode Multiply(ValueNode lhs, ValueNode rhs, bool checked_arithmetic, bool unsigned_operands)
		{
			float lhs_ = (unsigned_operands ? lhs.AsUnsigned() : lhs).AsSingle();
			float rhs_ = (unsigned_operands ? rhs.AsUnsigned() : rhs).AsSingle();
			return new FloatValue(lhs_ * rhs_);
		}

		public override IntPtr AsIntPtr()
		{
			// On a 32-bit process the float is narrowed through int so the value fits the pointer
			// size.
			return new IntPtr(IntPtr.Size == 4 ? (int)floatValue : (long)floatValue);
		}

		public override object ConvertToType(Type type, bool unsigned_source)
		{
			if (type == typeof(IntPtr))
			{
				// Checked casts throw OverflowException for NaN, infinity or out-of-range values
				// instead of wrapping.
				return new IntPtr(checked((long)floatValue));
			}
			if (type == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)floatValue));
			}
			switch (Type.GetTypeCode(type))
			{
			case TypeCode.SByte:
				// The whole expression is checked, so with an unsigned source a negative float
				// throws at the uint step. Only values that fit in both uint and sbyte pass.
				return unsigned_source ? checked((sbyte)(uint)floatValue) : checked((sbyte)floatValue);
			case TypeCode.Byte:
				return checked((byte)floatValue);
			case TypeCode.Int16:
				return unsigned_source ? checked((short)(uint)floatValue) : checked((short)floatValue);
			case TypeCode.UInt16:
				return checked((ushort)floatValue);
			case TypeCode.Int32:
				return checked((int)floatValue);
			case TypeCode.UInt32:
				return checked((uint)floatValue);
			case TypeCode.Int64:
				return checked((long)floatValue);
			case TypeCode.UInt64:
				return checked((ulong)floatValue);
			// Target types without a case here, such as Single and Double, throw.
			default:
				throw new ArgumentException();
			}
		}

		public override short AsInt16() { return (short)floatValue; }

		public static ValueNode Divide(ValueNode lhs, ValueNode rhs, bool unsigned_operands)
		{
			float lhs_ = (unsigned_operands ? lhs.AsUnsigned() : lhs).AsSingle();
			float rhs_ = (unsigned_operands ? rhs.AsUnsigned() : rhs).AsSingle();
			return new FloatValue(lhs_ / rhs_);
		}

		public override int AsInt32() { return (int)floatValue; }

		public override UIntPtr AsUIntPtr()
		{
			return new UIntPtr(IntPtr.Size == 4 ? (uint)floatValue : (ulong)floatValue);
		}

		public override ushort AsUInt16() { return (ushort)floatValue; }
		public override char AsChar() { return (char)(ushort)floatValue; }

		public static ValueNode Subtract(ValueNode lhs, ValueNode rhs, bool checked_arithmetic, bool unsigned_operands)
		{
			float lhs_ = (unsigned_operands ? lhs.AsUnsigned() : lhs).AsSingle();
			float rhs_ = (unsigned_operands ? rhs.AsUnsigned() : rhs).AsSingle();
			return new FloatValue(lhs_ - rhs_);
		}

		public override float AsSingle() { return floatValue; }

		// Comparison flags: 2 = equal, 4 = less (or unordered), 8 = greater.
		public static ValueNode Compare(ValueNode lhs, ValueNode rhs, bool unsigned_operands)
		{
			float lhs_ = (unsigned_operands ? lhs.AsUnsigned() : lhs).AsSingle();
			float rhs_ = (unsigned_operands ? rhs.AsUnsigned() : rhs).AsSingle();
			int flags;
			if (lhs_ == rhs_)
			{
				flags = 2;
			}
			else if (lhs_ > rhs_)
			{
				flags = 8;
			}
			else
			{
				flags = 4;
			}
			return new Int32Value(flags);
		}

		public override ulong AsUInt64() { return (ulong)floatValue; }
		public override byte AsByte() { return (byte)floatValue; }
		public FloatValue(float value) { floatValue = value; }
	}

	private sealed partial class DoubleValue : NumericValue
	{
		private double doubleValue;

		public override bool AsBoolean() { return Convert.ToBoolean(doubleValue); }
		public override object GetRawValue() { return doubleValue; }
		public override ulong AsUInt64() { return (ulong)doubleValue; }
		public override short AsInt16() { return (short)doubleValue; }

		public static ValueNode Add(ValueNode lhs, ValueNode rhs, bool checked_arithmetic, bool unsigned_operands)
		{
			double lhs_ = (unsigned_operands ? lhs.AsUnsigned() : lhs).AsDouble();
			double rhs_ = (unsigned_operands ? rhs.AsUnsigned() : rhs).AsDouble();
			return new DoubleValue(lhs_ + rhs_);
		}

		public static ValueNode Subtract(ValueNode lhs, ValueNode rhs, bool checked_arithmetic, bool unsigned_operands)
		{
			double lhs_ = (unsigned_operands ? lhs.AsUnsigned() : lhs).AsDouble();
			double rhs_ = (unsigned_operands ? rhs.AsUnsigned() : rhs).AsDouble();
			return new DoubleValue(lhs_ - rhs_);
		}

		public override sbyte AsSByte() { return (sbyte)doubleValue; }
		public override double AsDouble() { return doubleValue; }
	}
}
