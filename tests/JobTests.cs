/*
 * xUnit facts that pin the expected behaviour of the value nodes. They cover integer and floating
 * arithmetic with its checked and unsigned flags, comparison results as flag bits, reading a value
 * as another type, and assignment and copying. They also cover locations that write through to
 * arrays, fields, chained targets and raw memory. The nested Pair, SmallEnum, WideEnum and Holder
 * types supply struct fields, out-of-range enum values and a class field for those cases. Each
 * fact builds its own inputs apart from the two shared read-only field handles.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class ConvertibleValues
{
    /// <summary>
    /// Two fields of different widths; X is declared first, so StructureToPtr places it at offset
    /// 0, which the raw int read in PointersAndNativeWidth relies on.
    /// </summary>
    private struct Pair
    {
        public int X;
        public long Y;
    }

    /// <summary>
    /// The underlying byte 200 is above sbyte.MaxValue, so an sbyte read shows the wrap to -56.
    /// </summary>
    private enum SmallEnum : byte { Big = 200 }

    /// <summary>
    /// All 64 bits are set, so a signed read gives -1 and only an unsigned read recovers
    /// ulong.MaxValue.
    /// </summary>
    private enum WideEnum : ulong { Top = ulong.MaxValue }

    /// <summary>
    /// A reference type whose public field is read and then written through a FieldAccessor over an
    /// ObjectValue; the initial value lets the test see the read before the write.
    /// </summary>
    private sealed class Holder
    {
        public string Name = "initial";
    }

    public class JobTests
    {
        /// <summary>
        /// Reflection handles for Pair's public fields, shared by the location, pointer and
        /// volatile tests; GetField finds them by exact name and returns null if none matches.
        /// </summary>
        private static readonly FieldInfo PairX = typeof(Pair).GetField("X");
        private static readonly FieldInfo PairY = typeof(Pair).GetField("Y");

        [Fact]
        public void Int32Arithmetic()
        {
            ValueNode max = new Int32Value(int.MaxValue);
            ValueNode one = new Int32Value(1);
            ValueNode minusSeven = new Int32Value(-7);
            ValueNode two = new Int32Value(2);

            // The booleans after the operands select overflow checking and then unsigned
            // treatment; with both off, int.MaxValue + 1 wraps to int.MinValue.
            Assert.Equal(int.MinValue, Int32Value.Add(max, one, false, false).AsInt32());
            // Unsigned and unchecked, 0 - 1 wraps to 0xFFFFFFFF, which reads back as -1.
            Assert.Equal(-1, Int32Value.Subtract(new Int32Value(0), one, false, true).AsInt32());
            Assert.Equal(-14, Int32Value.Multiply(minusSeven, two, true, false).AsInt32());
            // int.MaxValue * 2 unchecked is 0xFFFFFFFE, read back as -2.
            Assert.Equal(-2, Int32Value.Multiply(max, two, false, true).AsInt32());
            // Signed division truncates toward zero: -7 / 2 is -3, not -4.
            Assert.Equal(-3, Int32Value.Divide(minusSeven, two, false).AsInt32());
            // Unsigned, -7 is 4294967289; halved and truncated that is 2147483644.
            Assert.Equal(2147483644, Int32Value.Divide(minusSeven, two, true).AsInt32());
            Assert.Equal(-1, Int32Value.Remainder(minusSeven, two, false).AsInt32());
            // The unsigned remainder of 4294967289 by 2 is 1, while the signed remainder keeps the
            // dividend's sign and is -1.
            Assert.Equal(1, Int32Value.Remainder(minusSeven, two, true).AsInt32());
            Assert.Equal(7, Int32Value.Negate(minusSeven).AsInt32());
        }

        [Fact]
        public void Int64Arithmetic()
        {
            ValueNode max = new Int64Value(long.MaxValue);
            ValueNode one = new Int64Value(1);
            ValueNode minusSeven = new Int64Value(-7);
            ValueNode two = new Int64Value(2);

            Assert.Equal(long.MinValue, Int64Value.Add(max, one, false, false).AsInt64());
            Assert.Equal(-1L, Int64Value.Subtract(one, two, false, true).AsInt64());
            Assert.Equal(-14L, Int64Value.Multiply(minusSeven, two, true, false).AsInt64());
            Assert.Equal(-3L, Int64Value.Divide(minusSeven, two, false).AsInt64());
            // Read as unsigned, -1 is ulong.MaxValue; halving gives 0x7FFFFFFFFFFFFFFF, which is
            // long.MaxValue.
            Assert.Equal(long.MaxValue, Int64Value.Divide(new Int64Value(-1), two, true).AsInt64());
            Assert.Equal(-1L, Int64Value.Remainder(minusSeven, two, false).AsInt64());
            Assert.Equal(1L, Int64Value.Remainder(minusSeven, two, true).AsInt64());
            Assert.Equal(7L, Int64Value.Negate(minusSeven).AsInt64());
        }

        [Fact]
        public void IntegerBitwiseAndShifts()
        {
            ValueNode twelve = new Int32Value(12);
            ValueNode ten = new Int32Value(10);
            ValueNode minusEight = new Int32Value(-8);
            ValueNode shiftOne = new Int32Value(1);

            // 12 is 1100 and 10 is 1010: AND is 1000 = 8, OR is 1110 = 14, XOR is 0110 = 6, and
            // the ones' complement of 12 is -13.
            Assert.Equal(8, Int32Value.BitwiseAnd(twelve, ten).AsInt32());
            Assert.Equal(14, Int32Value.BitwiseOr(twelve, ten).AsInt32());
            Assert.Equal(6, Int32Value.ExclusiveOr(twelve, ten).AsInt32());
            Assert.Equal(-13, Int32Value.OnesComplement(twelve).AsInt32());
            // The expected 24 means a 32-bit shift count of 33 acts as 33 & 31 = 1.
            Assert.Equal(24, Int32Value.ShiftLeft(twelve, new Int32Value(33)).AsInt32());
            // Signed, -8 >> 1 keeps the sign and gives -4; unsigned, 0xFFFFFFF8 fills with zero
            // and gives 0x7FFFFFFC.
            Assert.Equal(-4, Int32Value.ShiftRight(minusEight, shiftOne, false).AsInt32());
            Assert.Equal(0x7FFFFFFC, Int32Value.ShiftRight(minusEight, shiftOne, true).AsInt32());

            ValueNode longTwelve = new Int64Value(12);
            ValueNode longTen = new Int64Value(10);
            ValueNode longMinusEight = new Int64Value(-8);
            Assert.Equal(8L, Int64Value.BitwiseAnd(longTwelve, longTen).AsInt64());
            Assert.Equal(14L, Int64Value.BitwiseOr(longTwelve, longTen).AsInt64());
            Assert.Equal(6L, Int64Value.BitwiseXor(longTwelve, longTen).AsInt64());
            Assert.Equal(-13L, Int64Value.OnesComplement(longTwelve).AsInt64());
            // For 64-bit values the count is taken as 65 & 63 = 1, so 12 again becomes 24.
            Assert.Equal(24L, Int64Value.ShiftLeft(longTwelve, new Int32Value(65)).AsInt64());
            Assert.Equal(-4L, Int64Value.ShiftRight(longMinusEight, shiftOne, false).AsInt64());
            Assert.Equal(0x7FFFFFFFFFFFFFFCL, Int64Value.ShiftRight(longMinusEight, shiftOne, true).AsInt64());
        }

        [Fact]
        public void FloatingPointArithmetic()
        {
            ValueNode a = new FloatValue(1.5f);
            ValueNode b = new FloatValue(0.5f);
            Assert.Equal(2f, FloatValue.Add(a, b, false, false).AsSingle());
            Assert.Equal(1f, FloatValue.Subtract(a, b, false, false).AsSingle());
            Assert.Equal(0.75f, FloatValue.Multiply(a, b, false, false).AsSingle());
            Assert.Equal(3f, FloatValue.Divide(a, b, false).AsSingle());
            Assert.Equal(-1.5f, FloatValue.Negate(a).AsSingle());
            // With the unsigned flag, Int64Value(-1) is read as 18446744073709551615, which rounds
            // to 2^64 as a float; 0.5 is far below float precision at that size, so the sum stays
            // 18446744073709551616.
            Assert.Equal(18446744073709551616f, FloatValue.Add(new Int64Value(-1), b, false, true).AsSingle());

            ValueNode x = new DoubleValue(1.5);
            ValueNode y = new DoubleValue(0.5);
            Assert.Equal(2.0, DoubleValue.Add(x, y, false, false).AsDouble());
            Assert.Equal(1.0, DoubleValue.Subtract(x, y, false, false).AsDouble());
            Assert.Equal(0.75, DoubleValue.Multiply(x, y, true, false).AsDouble());
            // Floating division by zero does not throw, unlike the integer cases, and gives
            // positive infinity for a positive dividend.
            Assert.Equal(double.PositiveInfinity, DoubleValue.Divide(x, new DoubleValue(0), false).AsDouble());
            Assert.Equal(-1.5, DoubleValue.Negate(x).AsDouble());
            // Unsigned, Int32Value(-1) is 4294967295; adding 1.5 gives 4294967296.5, which a
            // double holds exactly.
            Assert.Equal(4294967296.5, DoubleValue.Add(new Int32Value(-1), new DoubleValue(1.5), false, true).AsDouble());
        }

        [Fact]
        public void ComparisonToFlags()
        {
            ValueNode minusOne = new Int32Value(-1);
            ValueNode one = new Int32Value(1);
            Assert.Equal(2, Int32Value.Compare(one, new Int32Value(1), false).AsInt32());
            Assert.Equal(4, Int32Value.Compare(minusOne, one, false).AsInt32());
            // Unsigned, -1 is uint.MaxValue, so it compares greater than 1 and yields 8.
            Assert.Equal(8, Int32Value.Compare(minusOne, one, true).AsInt32());
            Assert.Equal(4, Int64Value.Compare(new Int64Value(-1), new Int64Value(1), false).AsInt32());
            Assert.Equal(8, Int64Value.Compare(new Int64Value(-1), new Int64Value(1), true).AsInt32());
            Assert.Equal(8, FloatValue.Compare(new FloatValue(2), new FloatValue(1), false).AsInt32());
            // A NaN operand yields 4 whether it is on the left here or on the right in the double
            // case below, so unordered results come out as less.
            Assert.Equal(4, FloatValue.Compare(new FloatValue(float.NaN), new FloatValue(1), false).AsInt32());
            // 0.0 and -0.0 compare equal although their bits differ.
            Assert.Equal(2, DoubleValue.Compare(new DoubleValue(0.0), new DoubleValue(-0.0), false).AsInt32());
            Assert.Equal(4, DoubleValue.Compare(new DoubleValue(1), new DoubleValue(double.NaN), false).AsInt32());

            object shared = new object();
            ValueNode left = new ObjectValue(shared);
            // Objects compare equal only as the same reference; two distinct objects give 4, and
            // null orders below a non-null reference in either position.
            Assert.Equal(2, ObjectValue.Compare(left, new ObjectValue(shared)).AsInt32());
            Assert.Equal(4, ObjectValue.Compare(left, new ObjectValue(new object())).AsInt32());
            Assert.Equal(8, ObjectValue.Compare(left, new ObjectValue(null)).AsInt32());
            Assert.Equal(4, ObjectValue.Compare(new ObjectValue(null), left).AsInt32());
        }

        [Fact]
        public void ReadingAsAnotherType()
        {
            ValueNode seventyThousand = new Int32Value(70000);
            // 70000 is 0x11170; keeping the low 16 bits gives 0x1170 = 4464 for both short and
            // char, and the nonzero value reads as true.
            Assert.Equal((short)4464, seventyThousand.AsInt16());
            Assert.Equal((char)4464, seventyThousand.AsChar());
            Assert.True(seventyThousand.AsBoolean());
            // AsUnsigned reinterprets the bits, so -1 becomes uint.MaxValue or ulong.MaxValue
            // rather than failing.
            Assert.Equal(4294967295u, new Int32Value(-1).AsUnsigned().AsUInt32());
            Assert.Equal(ulong.MaxValue, new Int64Value(-1).AsUnsigned().AsUInt64());
            // Narrow reads reinterpret bits: sbyte -1 as byte is 255, ushort 200 as sbyte is 200 -
            // 256 = -56, and short -1 sign-extends to 4294967295 as uint.
            Assert.Equal((byte)255, new SByteValue(-1).AsByte());
            Assert.Equal(-56, new UInt16Value(200).AsSByte());
            Assert.Equal(4294967295u, new Int16Value(-1).AsUInt32());
            Assert.Equal(65.0, new CharValue('A').AsTypedValue().AsDouble());

            // AsTypedValue widens a short to an Int32 node that keeps -1; ulong.MaxValue keeps its
            // bits and reads as -1 in 64 bits, and true becomes 1.
            NumericValue widened = new Int16Value(-1).AsTypedValue();
            Assert.Equal(TypeCode.Int32, widened.GetTypeCode());
            Assert.Equal(-1, widened.AsInt32());
            Assert.Equal(-1L, new UInt64Value(ulong.MaxValue).AsTypedValue().AsInt64());
            Assert.Equal(1, new BoolValue(true).AsTypedValue().AsInt32());
            Assert.Equal(TypeCode.Double, new DoubleValue(1).GetTypeCode());
            Assert.Equal(TypeCode.Object, new StringNode("x").GetTypeCode());

            // Kinds without their own reading fall back to Convert on the raw value.
            Assert.Equal(12, new StringNode("12").AsInt32());
            // 300 is outside byte range, so this conversion throws OverflowException instead of
            // wrapping as the numeric nodes do.
            Assert.Throws<OverflowException>(() => new StringNode("300").AsByte());
            Assert.Equal(new IntPtr(5), new ObjectValue(new IntPtr(5)).AsIntPtr());
            // Unlike the boxed IntPtr above, a boxed int is not accepted as a UIntPtr and throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new ObjectValue(5).AsUIntPtr());

            Assert.Equal("-7", new Int32Value(-7).ToString());
            // ToString of a null object node returns null rather than throwing.
            Assert.Null(new ObjectValue(null).ToString());
            // ConvertToType truncates toward zero: 200.9 becomes 200 and -3.7 becomes -3, and with
            // the true flag 100 is still accepted as sbyte.
            Assert.Equal((byte)200, new FloatValue(200.9f).ConvertToType(typeof(byte), false));
            Assert.Equal((sbyte)100, new FloatValue(100f).ConvertToType(typeof(sbyte), true));
            Assert.Equal(-3L, new FloatValue(-3.7f).ConvertToType(typeof(long), false));
        }

        [Fact]
        public void AssignAndDereference()
        {
            ValueNode original = new Int32Value(1);
            // Dereference yields an independent copy: assigning 2.5 to it stores 2, rounding the
            // half to even as the ulong node below rounds 3.5 to 4, while the original still reads
            // 1.
            ValueNode copy = original.Dereference();
            copy.Assign(2.5);
            Assert.Equal(2, copy.AsInt32());
            Assert.Equal(1, original.AsInt32());

            ValueNode number = new DoubleValue(1.5);
            // A double node refuses a boxed int with InvalidCastException, so its copy is assigned
            // 3.0 instead.
            Assert.Throws<InvalidCastException>(() => number.Assign(1));
            ValueNode numberCopy = number.Dereference();
            numberCopy.Assign(3.0);
            Assert.Equal(1.5, number.AsDouble());

            ValueNode text = new StringNode("a");
            // A string node stores the text of the assigned value, and after null is assigned it
            // reads as false.
            text.Assign(12);
            Assert.Equal("12", text.GetRawValue());
            text.Assign(null);
            Assert.False(text.AsBoolean());

            ValueNode flag = new BoolValue(false);
            // A bool node parses the string True, a byte node rejects -1 with OverflowException,
            // and a ulong node rounds 3.5 up to 4.
            flag.Assign("True");
            Assert.True(flag.AsBoolean());
            ValueNode small = new ByteValue(1);
            Assert.Throws<OverflowException>(() => small.Assign(-1));
            ValueNode big = new UInt64Value(0);
            big.Assign(3.5);
            Assert.Equal(4ul, big.AsUInt64());
            // A pointer node does not take an int and throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new PointerValue(null, typeof(int*)).Assign(1));
        }

        [Fact]
        public void Locations()
        {
            byte[] bytes = new byte[2];
            ValueNode element = new ArrayElementAccessor(bytes, 1);
            element.Assign(200);
            Assert.Equal((byte)200, bytes[1]);
            // The failed assignment of 300 leaves the earlier 200 in the array.
            Assert.Throws<OverflowException>(() => element.Assign(300));
            Assert.Equal((byte)200, element.GetRawValue());
            Assert.Equal(typeof(byte), element.GetValueType());

            Pair[] pairs = new Pair[1];
            // The field write lands in pairs[0] itself rather than in a boxed copy of the struct,
            // so the array sees Y = 7.
            ValueNode y = new FieldAccessor(PairY, new ArrayElementAccessor(pairs, 0));
            y.Assign(7L);
            Assert.Equal(7L, pairs[0].Y);
            Assert.Equal(7L, y.Dereference().GetRawValue());

            Holder holder = new Holder();
            // Over an ObjectValue the accessor reads and writes the field of that very instance.
            ValueNode name = new FieldAccessor(typeof(Holder).GetField("Name"), new ObjectValue(holder));
            Assert.Equal("initial", name.GetRawValue());
            name.Assign("first");
            Assert.Equal("first", holder.Name);

            object[] objects = new object[1];
            // Assigning through the chain converts 100L to the first target's byte type, and the
            // second target then receives that byte, so objects[0] holds a boxed byte and not a
            // long; the reported type also comes from the first target.
            ValueNode chained = new ChainedAccessor(element, new ArrayElementAccessor(objects, 0));
            chained.Assign(100L);
            Assert.Equal((byte)100, bytes[1]);
            Assert.Equal((byte)100, objects[0]);
            Assert.Equal(typeof(byte), chained.GetValueType());
        }

        [Fact]
        public unsafe void PointersAndNativeWidth()
        {
            // An all-ones native int reads as -1 at 64 bits and as uint.MaxValue at 32, and its
            // type code follows the process's pointer width.
            ValueNode minusOne = new IntPtrValue(new IntPtr(-1));
            Assert.Equal(-1L, minusOne.AsInt64());
            Assert.Equal(uint.MaxValue, minusOne.AsUInt32());
            Assert.Equal(IntPtr.Size == 4 ? TypeCode.Int32 : TypeCode.Int64, minusOne.GetTypeCode());
            Assert.True(minusOne.AsBoolean());
            Assert.False(new IntPtrValue(IntPtr.Zero).AsBoolean());

            ValueNode top = new UIntPtrValue(UIntPtr.MaxValue);
            // UIntPtr.MaxValue reinterprets to IntPtr -1 and to int -1.
            Assert.Equal(new IntPtr(-1), top.AsIntPtr());
            Assert.Equal(UIntPtr.MaxValue, top.AsUIntPtr());
            Assert.Equal(-1, top.AsInt32());
            // Int32 -1 is expected as 0xFFFFFFFF on both pointer widths, so the int is read as
            // unsigned 32-bit before widening rather than sign-extended.
            Assert.Equal(new UIntPtr(0xFFFFFFFFu), new Int32Value(-1).AsUIntPtr());

            // Unmanaged memory sized for Pair; it must stay allocated while any node below uses
            // its address, which the finally block ensures.
            IntPtr memory = Marshal.AllocHGlobal(sizeof(Pair));
            try
            {
                // The last argument is false because the freshly allocated memory holds no earlier
                // structure to release.
                Marshal.StructureToPtr(new Pair { X = 42, Y = -9 }, memory, false);
                // The node holds a boxed Pair*; a field accessor reads Y straight through it, and
                // reads X through its dereferenced copy.
                ValueNode pointer = new PointerValue(Pointer.Box((void*)memory, typeof(Pair*)), typeof(Pair*));
                Assert.Equal(-9L, new FieldAccessor(PairY, pointer).GetRawValue());
                Assert.Equal(42, new FieldAccessor(PairX, pointer.Dereference()).GetRawValue());
                Assert.Equal((long)memory, pointer.AsInt64());
                Assert.True(pointer.AsBoolean());
                Assert.False(new PointerValue(null, typeof(Pair*)).AsBoolean());

                // Reads an int at the start of the block, where X was placed, so it sees 42.
                ValueNode cell = new PointerAccessor(memory, typeof(int));
                Assert.Equal(42, cell.GetRawValue());
                Assert.Equal(42, cell.Dereference().AsInt32());
                Assert.Equal((sbyte)42, cell.AsSByte());
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }

            // A MethodValue exposes the method's native entry point as its IntPtr and reads true;
            // after null is assigned it reads false.
            MethodInfo method = typeof(JobTests).GetMethod(nameof(PointersAndNativeWidth));
            ValueNode call = new MethodValue(method);
            Assert.Equal(method.MethodHandle.GetFunctionPointer(), call.AsIntPtr());
            Assert.True(call.AsBoolean());
            call.Assign(null);
            Assert.False(call.AsBoolean());
        }

        [Fact]
        public void EnumValues()
        {
            // A byte enum at 200 reads as 200, but as -56 in sbyte; it reports Int32 as its type
            // code like other small integers and keeps its enum type.
            ValueNode small = new EnumValue(SmallEnum.Big);
            Assert.Equal(200, small.AsInt32());
            Assert.Equal((sbyte)-56, small.AsSByte());
            Assert.Equal(TypeCode.Int32, small.GetTypeCode());
            Assert.Equal(typeof(SmallEnum), small.GetValueType());

            ValueNode wide = new EnumValue(WideEnum.Top);
            Assert.Equal(-1L, wide.AsInt64());
            Assert.Equal(TypeCode.Int64, wide.GetTypeCode());
            Assert.Equal(ulong.MaxValue, wide.AsUnsigned().AsUInt64());

            // Assigning a different enum replaces the enum type, so the node then reports
            // DayOfWeek's Int32 type code and holds DayOfWeek.Friday; null throws
            // ArgumentException and a plain int throws InvalidCastException.
            wide.Assign(DayOfWeek.Friday);
            Assert.Equal(5, wide.AsInt32());
            Assert.Equal(TypeCode.Int32, wide.GetTypeCode());
            Assert.Throws<ArgumentException>(() => wide.Assign(null));
            Assert.Throws<InvalidCastException>(() => wide.Assign(5));
            Assert.Equal(DayOfWeek.Friday, wide.Dereference().GetRawValue());
        }

        [Fact]
        public void VolatileAccess()
        {
            // The wrapper forwards each read to the inner node, so -1 reads the same as unwrapped:
            // uint.MaxValue, -1.0, and -1 as sbyte and long.
            ValueNode wrapped = new ForwardingWrapper(new Int32Value(-1));
            Assert.Equal(uint.MaxValue, wrapped.AsUInt32());
            Assert.Equal(-1.0, wrapped.AsDouble());
            Assert.Equal((sbyte)-1, wrapped.AsSByte());
            Assert.Equal(-1, wrapped.GetRawValue());
            Assert.Equal(-1L, wrapped.AsInt64());

            Pair[] pairs = new Pair[1];
            // Writes also pass through the wrapper to the array element, so the struct field is
            // updated in place.
            ValueNode x = new FieldAccessor(PairX, new ForwardingWrapper(new ArrayElementAccessor(pairs, 0)));
            x.Assign(9);
            Assert.Equal(9, pairs[0].X);
            Assert.Equal(9, x.GetRawValue());
        }
    }
}
