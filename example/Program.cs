/*
 * Shows the value nodes on a few cases. Adding 1 to int.MaxValue wraps to int.MinValue when
 * unchecked, but throws OverflowException when the third argument asks for checking. -1 compares
 * less than 1 when signed and greater when unsigned. A byte array element converts an assigned int
 * to byte and rejects 300.
 */
using System;

public partial class ConvertibleValues
{
    public static void Main()
    {
        ValueNode max = new Int32Value(int.MaxValue);
        ValueNode one = new Int32Value(1);
        Console.WriteLine("int.MaxValue + 1, unchecked: " + Int32Value.Add(max, one, false, false));
        try
        {
            Int32Value.Add(max, one, true, false);
        }
        catch (OverflowException)
        {
            Console.WriteLine("int.MaxValue + 1, checked: OverflowException");
        }

        // Flags: 2 = equal, 4 = less, 8 = greater.
        ValueNode minusOne = new Int32Value(-1);
        Console.WriteLine("compare -1 with 1, signed: " + Int32Value.Compare(minusOne, one, false));
        Console.WriteLine("compare -1 with 1, unsigned: " + Int32Value.Compare(minusOne, one, true));

        byte[] bytes = new byte[1];
        ValueNode element = new ArrayElementAccessor(bytes, 0);
        element.Assign(200);
        // The int 200 fits in a byte, so it is stored, and the raw value printed here is a Byte.
        Console.WriteLine("byte[0] after storing the int 200: " + element + " (" + element.GetRawValue().GetType().Name + ")");
        try
        {
            element.Assign(300);
        }
        catch (OverflowException)
        {
            Console.WriteLine("byte[0] refuses 300: OverflowException");
        }
    }
}
