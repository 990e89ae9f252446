/*
 * xUnit facts for the error rules. Integer division and remainder by zero throw
 * DivideByZeroException with or without the unsigned flag, and checked arithmetic throws
 * OverflowException at the edge of each range. Float-to-integer conversion is checked, and array
 * element assignment converts to the element type.
 */
using System;
using Xunit;

public partial class ConvertibleValues
{
    public class RuleTests
    {
        [Fact]
        public void IntegerZeroDivisorAndCheckedOverflow()
        {
            ValueNode zero = new Int32Value(0);
            ValueNode one = new Int32Value(1);
            ValueNode max = new Int32Value(int.MaxValue);
            Assert.Throws<DivideByZeroException>(() => Int32Value.Divide(one, zero, false));
            Assert.Throws<DivideByZeroException>(() => Int32Value.Remainder(one, zero, true));
            Assert.Throws<OverflowException>(() => Int32Value.Add(max, one, true, false));
            // Unsigned, 0 - 1 has no result, so checking throws even though the signed result -1
            // would fit.
            Assert.Throws<OverflowException>(() => Int32Value.Subtract(zero, one, true, true));
            Assert.Throws<OverflowException>(() => Int32Value.Multiply(max, new Int32Value(2), true, false));

            ValueNode longZero = new Int64Value(0);
            ValueNode longOne = new Int64Value(1);
            ValueNode longMinusOne = new Int64Value(-1);
            Assert.Throws<DivideByZeroException>(() => Int64Value.Divide(longOne, longZero, true));
            Assert.Throws<DivideByZeroException>(() => Int64Value.Remainder(longOne, longZero, false));
            // Unsigned, -1 is ulong.MaxValue, so adding 1 overflows; the unsigned multiply by 2
            // below overflows for the same reason.
            Assert.Throws<OverflowException>(() => Int64Value.Add(longMinusOne, longOne, true, true));
            Assert.Throws<OverflowException>(() => Int64Value.Subtract(new Int64Value(long.MinValue), longOne, true, false));
            Assert.Throws<OverflowException>(() => Int64Value.Multiply(longMinusOne, new Int64Value(2), true, true));
        }

        [Fact]
        public void FloatConvertToTypeIsChecked()
        {
            Assert.Throws<OverflowException>(() => new FloatValue(300f).ConvertToType(typeof(byte), false));
            // With the true flag, -1 is rejected for sbyte although it lies inside sbyte range;
            // NaN has no integer value, and a negative value cannot become a UIntPtr.
            Assert.Throws<OverflowException>(() => new FloatValue(-1f).ConvertToType(typeof(sbyte), true));
            Assert.Throws<OverflowException>(() => new FloatValue(float.NaN).ConvertToType(typeof(int), false));
            Assert.Throws<OverflowException>(() => new FloatValue(-1f).ConvertToType(typeof(UIntPtr), false));
            // A double target type is refused with ArgumentException, while IntPtr is accepted and
            // truncates -3.7 to -3.
            Assert.Throws<ArgumentException>(() => new FloatValue(1f).ConvertToType(typeof(double), false));
            Assert.Equal(new IntPtr(-3), new FloatValue(-3.7f).ConvertToType(typeof(IntPtr), false));
        }

        [Fact]
        public void ArrayElementAssignConvertsToElementType()
        {
            int[] numbers = new int[1];
            ValueNode element = new ArrayElementAccessor(numbers, 0);
            // 2.5 stores 2 and 3.5 stores 4, rounding halves to the even integer; null stores the
            // default 0, and uint.MaxValue exceeds int range.
            element.Assign(2.5);
            Assert.Equal(2, numbers[0]);
            element.Assign(3.5);
            Assert.Equal(4, numbers[0]);
            element.Assign(null);
            Assert.Equal(0, numbers[0]);
            Assert.Throws<OverflowException>(() => element.Assign(uint.MaxValue));

            double[] reals = new double[1];
            ValueNode real = new ArrayElementAccessor(reals, 0);
            // An int widens into a double element, but the string "2" is not parsed and throws
            // InvalidCastException.
            real.Assign(2);
            Assert.Equal(2.0, reals[0]);
            Assert.Throws<InvalidCastException>(() => real.Assign("2"));
        }
    }
}
