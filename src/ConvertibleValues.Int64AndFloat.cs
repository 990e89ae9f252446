/*
 * Wraps a 64-bit integer, a single-precision float and a double as value nodes. Each one converts
 * its stored number to other primitive types with C# casts. Static arithmetic helpers read both
 * operands through the As* conversions, calling AsUnsigned first when isUnsigned is set. They
 * compute in the class's own representation and return a new node instead of changing an operand.
 * Only the Int64Value helpers act on checkOverflow; the float and double helpers accept the flag
 * and ignore it. Conversions to pointer-sized types branch on the platform pointer size.
 */
using System;

public partial class ConvertibleValues
{
	private sealed partial class Int64Value : NumericValue
	{
		/// <summary>
		/// The cast reinterprets the bits, so in an unchecked context -1 becomes
		/// 18446744073709551615.
		/// </summary>
		public override ulong AsUInt64() { return (ulong)longValue; }

		public static ValueNode ShiftRight(ValueNode value, ValueNode shift, bool isUnsigned)
		{
			// The unsigned path shifts in zeros, while the signed path copies the sign bit. For -8
			// >> 1 the unsigned path gives 0x7FFFFFFFFFFFFFFC and the signed path gives -4.
			if (isUnsigned)
			{
				ulong unsignedValue = value.AsUInt64();
				int count = shift.AsInt32();
				// Masking with 63 keeps the count in 0..63, so a count of 65 shifts by 1.
				return new Int64Value((long)(unsignedValue >> (count & 63)));
			}
			long signedValue = value.AsInt64();
			int shiftCount = shift.AsInt32();
			return new Int64Value(signedValue >> (shiftCount & 63));
		}

		public override TypeCode GetTypeCode() { return TypeCode.Int64; }
		public override byte AsByte() { return (byte)longValue; }
		public override ushort AsUInt16() { return (ushort)longValue; }
		/// <summary>
		/// Values beyond 2^53 in magnitude can round, since double has a 53-bit significand.
		/// </summary>
		public override double AsDouble() { return longValue; }
		public override ValueNode AsUnsigned() { return new UInt64Value((ulong)longValue); }
		/// <summary>
		/// Rounds more readily than AsDouble, for example 16777217 becomes 16777216.
		/// </summary>
		public override float AsSingle() { return longValue; }

		public static ValueNode BitwiseOr(ValueNode left, ValueNode right)
		{
			// Signed and unsigned operands share the same bits, so OR needs no isUnsigned flag.
			// XOR below works the same way.
			return new Int64Value(left.AsInt64() | right.AsInt64());
		}

		public static ValueNode Remainder(ValueNode left, ValueNode right, bool isUnsigned)
		{
			// A zero divisor throws DivideByZeroException on both paths. For -1 % 10, the unsigned
			// path computes 18446744073709551615 % 10 = 5, while the signed path gives -1.
			if (isUnsigned)
			{
				ulong leftValue = left.AsUInt64();
				ulong rightValue = right.AsUInt64();
				return new Int64Value((long)(leftValue % rightValue));
			}
			long dividend = left.AsInt64();
			long divisor = right.AsInt64();
			return new Int64Value(dividend % divisor);
		}

		public override void Assign(object value) { longValue = Convert.ToInt64(value); }

		public override UIntPtr AsUIntPtr()
		{
			// On a 32-bit platform only the low 32 bits are kept, zero-extended, so -1 becomes
			// 0xFFFFFFFF. The UIntPtr constructor would throw OverflowException there for a full
			// 64-bit pattern.
			long value = UIntPtr.Size == 4 ? (uint)longValue : longValue;
			return new UIntPtr((ulong)value);
		}

		public static ValueNode BitwiseXor(ValueNode left, ValueNode right)
		{
			return new Int64Value(left.AsInt64() ^ right.AsInt64());
		}

		public static ValueNode Subtract(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
		{
			long result;
			if (isUnsigned)
			{
				ulong leftValue = left.AsUInt64();
				ulong rightValue = right.AsUInt64();
				// With checkOverflow, 1 - 2 throws OverflowException. Without it, the result wraps
				// to 0xFFFFFFFFFFFFFFFF and is stored as -1.
				result = (long)(checkOverflow ? checked(leftValue - rightValue) : unchecked(leftValue - rightValue));
			}
			else
			{
				long leftValue = left.AsInt64();
				long rightValue = right.AsInt64();
				result = checkOverflow ? checked(leftValue - rightValue) : unchecked(leftValue - rightValue);
			}
			return new Int64Value(result);
		}

		public static ValueNode Add(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
		{
			long result;
			if (isUnsigned)
			{
				ulong leftValue = left.AsUInt64();
				ulong rightValue = right.AsUInt64();
				// Checked unsigned addition throws once the sum passes ulong.MaxValue. Unchecked
				// addition wraps modulo 2^64.
				result = (long)(checkOverflow ? checked(leftValue + rightValue) : unchecked(leftValue + rightValue));
			}
			else
			{
				long leftValue = left.AsInt64();
				long rightValue = right.AsInt64();
				result = checkOverflow ? checked(leftValue + rightValue) : unchecked(leftValue + rightValue);
			}
			return new Int64Value(result);
		}

		public override int AsInt32() { return (int)longValue; }

		public static ValueNode Negate(ValueNode value)
		{
			return new Int64Value(-value.AsInt64());
		}

		public override uint AsUInt32() { return (uint)longValue; }
		/// <summary>
		/// Returns a separate node holding the same number, so a later Assign on the copy leaves
		/// this node unchanged.
		/// </summary>
		public override ValueNode Dereference() { return new Int64Value(longValue); }
	}

	private sealed partial class FloatValue : NumericValue
	{
		/// <summary>
		/// Holds the stored number. Assign replaces it through Convert.ToSingle, and the
		/// conversions below truncate it toward zero.
		/// </summary>
		private float floatValue;

		public static ValueNode Negate(ValueNode value) { return new FloatValue(-value.AsSingle()); }

		public override double AsDouble() { return floatValue; }

		public static ValueNode Add(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
		{
			// With unsigned operands, an Int64Value is read through AsUnsigned as its unsigned bit
			// pattern, so -1 counts as about 1.8e19.
			float leftValue = (isUnsigned ? left.AsUnsigned() : left).AsSingle();
			float rightValue = (isUnsigned ? right.AsUnsigned() : right).AsSingle();
			return new FloatValue(leftValue + rightValue);
		}

		public override sbyte AsSByte() { return (sbyte)floatValue; }
		public override ValueNode Dereference() { return new FloatValue(floatValue); }
		public override long AsInt64() { return (long)floatValue; }
		public override TypeCode GetTypeCode() { return TypeCode.Single; }
		public override object GetRawValue() { return floatValue; }
		/// <summary>
		/// True for every nonzero value, NaN included, because NaN compares unequal to zero.
		/// </summary>
		public override bool AsBoolean() { return Convert.ToBoolean(floatValue); }
		public override void Assign(object value) { floatValue = Convert.ToSingle(value); }
		public override uint AsUInt32() { return (uint)floatValue; }

		public static ValueNode Multiply(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
		{
			float leftValue = (isUnsigned ? left.AsUnsigned() : left).AsSingle();
			float rightValue = (isUnsigned ? right.AsUnsigned() : right).AsSingle();
			return new FloatValue(leftValue * rightValue);
		}

		public override IntPtr AsIntPtr()
		{
			// Drops the fraction, so 3.9f gives 3. On 32-bit platforms the value goes through int.
			return new IntPtr(IntPtr.Size == 4 ? (int)floatValue : (long)floatValue);
		}

		public override object ConvertToType(Type type, bool isUnsigned)
		{
			if (type == typeof(IntPtr))
			{
				// Every conversion here is checked, so NaN or an out-of-range value such as 300f
				// for Byte throws OverflowException instead of wrapping.
				return new IntPtr(checked((long)floatValue));
			}
			if (type == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)floatValue));
			}
			switch (Type.GetTypeCode(type))
			{
			case TypeCode.SByte:
				// With isUnsigned set, the value first passes through uint and then a checked
				// sbyte cast. 100.5f gives 100, and anything above 127 throws.
				return isUnsigned ? checked((sbyte)(uint)floatValue) : checked((sbyte)floatValue);
			case TypeCode.Byte:
				return checked((byte)floatValue);
			case TypeCode.Int16:
				return isUnsigned ? checked((short)(uint)floatValue) : checked((short)floatValue);
			case TypeCode.UInt16:
				return checked((ushort)floatValue);
			case TypeCode.Int32:
				// The wider targets ignore isUnsigned and convert straight from the float.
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

		public static ValueNode Divide(ValueNode left, ValueNode right, bool isUnsigned)
		{
			float leftValue = (isUnsigned ? left.AsUnsigned() : left).AsSingle();
			float rightValue = (isUnsigned ? right.AsUnsigned() : right).AsSingle();
			return new FloatValue(leftValue / rightValue);
		}

		public override int AsInt32() { return (int)floatValue; }

		public override UIntPtr AsUIntPtr()
		{
			return new UIntPtr(IntPtr.Size == 4 ? (uint)floatValue : (ulong)floatValue);
		}

		public override ushort AsUInt16() { return (ushort)floatValue; }
		/// <summary>
		/// Goes through ushort, so 65.7f becomes 65, which is 'A'.
		/// </summary>
		public override char AsChar() { return (char)(ushort)floatValue; }

		public static ValueNode Subtract(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
		{
			float leftValue = (isUnsigned ? left.AsUnsigned() : left).AsSingle();
			float rightValue = (isUnsigned ? right.AsUnsigned() : right).AsSingle();
			return new FloatValue(leftValue - rightValue);
		}

		public override float AsSingle() { return floatValue; }

		// Comparison flags: 2 = equal, 4 = less (or unordered), 8 = greater.
		public static ValueNode Compare(ValueNode left, ValueNode right, bool isUnsigned)
		{
			float leftValue = (isUnsigned ? left.AsUnsigned() : left).AsSingle();
			float rightValue = (isUnsigned ? right.AsUnsigned() : right).AsSingle();
			int flags;
			if (leftValue == rightValue)
			{
				flags = 2;
			}
			else if (leftValue > rightValue)
			{
				flags = 8;
			}
			else
			{
				flags = 4;
			}
			// The flags come back as an Int32Value, not a float. For example, 1.5 against 2.0
			// yields 4.
			return new Int32Value(flags);
		}

		public override ulong AsUInt64() { return (ulong)floatValue; }
		public override byte AsByte() { return (byte)floatValue; }
		public FloatValue(float value) { floatValue = value; }
	}

	private sealed partial class DoubleValue : NumericValue
	{
		/// <summary>
		/// Holds the stored double that the conversions below cast from.
		/// </summary>
		private double doubleValue;

		public override bool AsBoolean() { return Convert.ToBoolean(doubleValue); }
		public override object GetRawValue() { return doubleValue; }
		public override ulong AsUInt64() { return (ulong)doubleValue; }
		public override short AsInt16() { return (short)doubleValue; }

		public static ValueNode Add(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
		{
			// Reading through AsDouble keeps more precision than the float helpers. An Int64Value
			// of 16777217 survives exactly here but rounds in FloatValue.Add. checkOverflow is not
			// consulted.
			double leftValue = (isUnsigned ? left.AsUnsigned() : left).AsDouble();
			double rightValue = (isUnsigned ? right.AsUnsigned() : right).AsDouble();
			return new DoubleValue(leftValue + rightValue);
		}

		public static ValueNode Subtract(ValueNode left, ValueNode right, bool checkOverflow, bool isUnsigned)
		{
			double leftValue = (isUnsigned ? left.AsUnsigned() : left).AsDouble();
			double rightValue = (isUnsigned ? right.AsUnsigned() : right).AsDouble();
			return new DoubleValue(leftValue - rightValue);
		}

		public override sbyte AsSByte() { return (sbyte)doubleValue; }
		public override double AsDouble() { return doubleValue; }
	}
}
