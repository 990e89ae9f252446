/*
 * Nested value nodes that give one read, write and convert interface over several kinds of
 * storage: a field of a target node, an array slot, raw unmanaged memory, and held method,
 * pointer-sized and enum values. The accessors read from and write back through what they refer
 * to. The pointer-sized and enum holders keep a boxed value alongside an Int32Value or Int64Value
 * mirror and pass numeric conversions to that mirror. Each Assign that changes the held value
 * rebuilds the mirror so the two stay in step. Most Dereference overrides return a fresh node over
 * the same storage or value; ForwardingWrapper throws instead.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class ConvertibleValues
{
    private abstract class MemberAccessor : ValueNode
    {
    }

    private sealed partial class ForwardingWrapper : NumericValue
    {
        /// <summary>
        /// Node every call is passed on to; the wrapper adds only the memory barriers around it.
        /// </summary>
        private ValueNode wrapped;

        public override object GetRawValue()
        {
            // The value is read before the full fence, so the read cannot be moved past memory
            // operations that follow this call.
            object result = wrapped.GetRawValue();
            Thread.MemoryBarrier();
            return result;
        }

        public override void SetFieldValue(FieldInfo field, object value)
        {
            // The fence comes before the write, so no earlier memory operation can be moved after
            // the field store.
            Thread.MemoryBarrier();
            wrapped.SetFieldValue(field, value);
        }

        public override ValueNode Dereference()
        {
            throw new InvalidOperationException();
        }

        public override sbyte AsSByte()
        {
            sbyte result = wrapped.AsSByte();
            Thread.MemoryBarrier();
            return result;
        }

        public override uint AsUInt32()
        {
            uint result = wrapped.AsUInt32();
            Thread.MemoryBarrier();
            return result;
        }

        public override double AsDouble()
        {
            double result = wrapped.AsDouble();
            Thread.MemoryBarrier();
            return result;
        }

        public ForwardingWrapper(ValueNode wrapped)
        {
            this.wrapped = wrapped;
        }
    }

    private sealed class ChainedAccessor : MemberAccessor
    {
        /// <summary>
        /// Receives a copy of primary's value on each Assign; reads never consult it.
        /// </summary>
        private ValueNode secondary;
        private ValueNode primary;

        public override Type GetValueType()
        {
            return primary.GetValueType();
        }

        public override object GetRawValue()
        {
            return primary.GetRawValue();
        }

        public override ValueNode Dereference()
        {
            return new ChainedAccessor(primary, secondary);
        }

        public override bool AsBoolean()
        {
            return primary != null;
        }

        /// <summary>
        /// Order matters: primary is written first, and then its stored raw value is read back and
        /// passed on. Secondary therefore gets the value as primary holds it after any conversion
        /// primary applies, not the caller's original object.
        /// </summary>
        public override void Assign(object value)
        {
            primary.Assign(value);
            secondary.Assign(primary.GetRawValue());
        }

        public ChainedAccessor(ValueNode primary, ValueNode secondary)
        {
            this.primary = primary;
            this.secondary = secondary;
        }
    }

    private sealed partial class FieldAccessor : MemberAccessor
    {
        /// <summary>
        /// Node holding the object, or the pointer to the struct, whose field is read or written.
        /// </summary>
        private ValueNode target;
        private FieldInfo fieldInfo;

        public override Type GetValueType()
        {
            return fieldInfo.FieldType;
        }

        /// <summary>
        /// Writing is left to the target, so the target decides how the change is kept. For
        /// example, ArrayElementAccessor stores a changed boxed struct back into its array.
        /// </summary>
        public override void Assign(object value)
        {
            target.SetFieldValue(fieldInfo, value);
        }

        public override object GetRawValue()
        {
            object instance;
            // When the target is a pointer and the field belongs to a struct, there is no managed
            // instance to read from. A copy of the struct is marshalled from the address the
            // target yields, and the field is read from that copy.
            if (target.GetValueType().IsPointer && fieldInfo.DeclaringType.IsValueType)
            {
                IntPtr ptr = target.AsIntPtr();
                instance = Marshal.PtrToStructure(ptr, fieldInfo.DeclaringType);
            }
            else
            {
                instance = target.GetRawValue();
            }
            return fieldInfo.GetValue(instance);
        }

        public override ValueNode Dereference()
        {
            return new FieldAccessor(fieldInfo, target);
        }

        public FieldAccessor(FieldInfo fieldInfo, ValueNode target)
        {
            this.fieldInfo = fieldInfo;
            this.target = target;
        }
    }

    private sealed partial class ArrayElementAccessor : MemberAccessor
    {
        private int index;
        private Array array;

        public override object GetRawValue()
        {
            return array.GetValue(index);
        }

        /// <summary>
        /// GetRawValue boxes a copy when the element is a struct, so setting the field changes only
        /// that box. Storing the box back through Assign makes the change visible in the array. For
        /// a reference-type element, the field is set on the shared object and no store is needed.
        /// </summary>
        public override void SetFieldValue(FieldInfo field, object value)
        {
            object instance = GetRawValue();
            field.SetValue(instance, value);
            if (instance is ValueType)
            {
                Assign(instance);
            }
        }

        public override Type GetValueType()
        {
            return array.GetType().GetElementType();
        }

        public override ValueNode Dereference()
        {
            return new ArrayElementAccessor(array, index);
        }

        /// <summary>
        /// Array.SetValue does not narrow a boxed value to the element type, so char and integer
        /// elements are converted first. For example, a boxed long 5 written to an int[] becomes
        /// int 5. A value out of the element's range makes Convert throw OverflowException. Other
        /// element types, such as floating-point, strings or structs, get the value unchanged.
        /// </summary>
        public override void Assign(object value)
        {
            TypeCode typeCode = Type.GetTypeCode(array.GetType().GetElementType());
            switch (typeCode)
            {
                case TypeCode.Char:
                    value = Convert.ToChar(value);
                    break;
                case TypeCode.SByte:
                    value = Convert.ToSByte(value);
                    break;
                case TypeCode.Byte:
                    value = Convert.ToByte(value);
                    break;
                case TypeCode.Int16:
                    value = Convert.ToInt16(value);
                    break;
                case TypeCode.UInt16:
                    value = Convert.ToUInt16(value);
                    break;
                case TypeCode.Int32:
                    value = Convert.ToInt32(value);
                    break;
                case TypeCode.UInt32:
                    value = Convert.ToUInt32(value);
                    break;
                case TypeCode.Int64:
                    value = Convert.ToInt64(value);
                    break;
                case TypeCode.UInt64:
                    value = Convert.ToUInt64(value);
                    break;
            }
            array.SetValue(value, index);
        }

        public ArrayElementAccessor(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }
    }

    private sealed partial class MethodValue : NumericValue
    {
        /// <summary>
        /// Held method; it is both the raw value and the source of the native entry point.
        /// </summary>
        private MethodBase methodBase;

        public override object GetRawValue()
        {
            return methodBase;
        }

        public override bool AsBoolean()
        {
            return methodBase != null;
        }

        public override Type GetValueType()
        {
            return typeof(MethodBase);
        }

        public override void Assign(object value)
        {
            // A direct cast, so a value that is not a MethodBase throws InvalidCastException.
            methodBase = (MethodBase)value;
        }

        public override IntPtr AsIntPtr()
        {
            // Returns the runtime's function pointer for the method handle rather than any numeric
            // view of the object.
            return methodBase.MethodHandle.GetFunctionPointer();
        }

        public override ValueNode Dereference()
        {
            return new MethodValue(methodBase);
        }

        public MethodValue(MethodBase methodBase)
        {
            this.methodBase = methodBase;
        }
    }

    private sealed partial class IntPtrValue : NumericValue
    {
        /// <summary>
        /// Numeric mirror of pointer, sized to the process; every integer and floating conversion
        /// except AsIntPtr and AsPointer goes through it.
        /// </summary>
        private ValueNode valueAccessor;
        private IntPtr pointer;

        public override bool AsBoolean()
        {
            return pointer != IntPtr.Zero;
        }

        public override ulong AsUInt64()
        {
            return valueAccessor.AsUInt64();
        }

        public override uint AsUInt32()
        {
            return valueAccessor.AsUInt32();
        }

        public override int AsInt32()
        {
            return valueAccessor.AsInt32();
        }

        public override Type GetValueType()
        {
            return typeof(IntPtr);
        }

        public override object ConvertToType(Type targetType, bool isUnsigned)
        {
            return valueAccessor.ConvertToType(targetType, isUnsigned);
        }

        public override long AsInt64()
        {
            return valueAccessor.AsInt64();
        }

        public override byte AsByte()
        {
            return valueAccessor.AsByte();
        }

        public override IntPtr AsIntPtr()
        {
            return pointer;
        }

        private static ValueNode WrapIntPtr(IntPtr value)
        {
            // A 4-byte IntPtr means a 32-bit process, so the value fits an Int32Value. Otherwise
            // it is kept as 64 bits, for example 0x10 becomes Int64Value(16).
            if (IntPtr.Size == 4)
            {
                return new Int32Value(value.ToInt32());
            }
            return new Int64Value(value.ToInt64());
        }

        public override ushort AsUInt16()
        {
            return valueAccessor.AsUInt16();
        }

        public override short AsInt16()
        {
            return valueAccessor.AsInt16();
        }

        /// <summary>
        /// The unboxing cast needs a boxed IntPtr exactly. The mirror is rebuilt right after,
        /// because conversions read the mirror and would otherwise report the old address.
        /// </summary>
        public override void Assign(object value)
        {
            pointer = (IntPtr)value;
            valueAccessor = WrapIntPtr(pointer);
        }

        public override TypeCode GetTypeCode()
        {
            return valueAccessor.GetTypeCode();
        }

        public override ValueNode Dereference()
        {
            return new IntPtrValue(pointer);
        }

        public override sbyte AsSByte()
        {
            return valueAccessor.AsSByte();
        }

        public override double AsDouble()
        {
            return valueAccessor.AsDouble();
        }

        public override UIntPtr AsUIntPtr()
        {
            return valueAccessor.AsUIntPtr();
        }

        public override unsafe void* AsPointer()
        {
            return pointer.ToPointer();
        }

        public override float AsSingle()
        {
            return valueAccessor.AsSingle();
        }

        public override object GetRawValue()
        {
            return pointer;
        }

        public IntPtrValue(IntPtr value)
        {
            pointer = value;
            valueAccessor = WrapIntPtr(pointer);
        }
    }

    private sealed partial class UIntPtrValue : NumericValue
    {
        /// <summary>
        /// Signed mirror of pointer, sized to the process, used for all numeric conversions
        /// including AsIntPtr.
        /// </summary>
        private ValueNode valueAccessor;
        private UIntPtr pointer;

        public override ulong AsUInt64()
        {
            return valueAccessor.AsUInt64();
        }

        public override ushort AsUInt16()
        {
            return valueAccessor.AsUInt16();
        }

        public override UIntPtr AsUIntPtr()
        {
            return pointer;
        }

        public override sbyte AsSByte()
        {
            return valueAccessor.AsSByte();
        }

        public override byte AsByte()
        {
            return valueAccessor.AsByte();
        }

        public override TypeCode GetTypeCode()
        {
            return valueAccessor.GetTypeCode();
        }

        /// <summary>
        /// The unsigned value is cast to the signed type of the same width, keeping its bits. On a
        /// 32-bit process, 0xFFFFFFFF is stored as Int32Value(-1), and on 64-bit, UInt64 values
        /// above long.MaxValue become negative longs.
        /// </summary>
        private static ValueNode WrapUIntPtr(UIntPtr value)
        {
            if (IntPtr.Size == 4)
            {
                return new Int32Value((int)value.ToUInt32());
            }
            return new Int64Value((long)value.ToUInt64());
        }

        public override uint AsUInt32()
        {
            return valueAccessor.AsUInt32();
        }

        public override object GetRawValue()
        {
            return pointer;
        }

        public override long AsInt64()
        {
            return valueAccessor.AsInt64();
        }

        public override bool AsBoolean()
        {
            return pointer != UIntPtr.Zero;
        }

        public override ValueNode Dereference()
        {
            return new UIntPtrValue(pointer);
        }

        public override int AsInt32()
        {
            return valueAccessor.AsInt32();
        }

        public override IntPtr AsIntPtr()
        {
            return valueAccessor.AsIntPtr();
        }

        public override short AsInt16()
        {
            return valueAccessor.AsInt16();
        }

        public override unsafe void* AsPointer()
        {
            return pointer.ToPointer();
        }

        /// <summary>
        /// Both fields must change together, as in the constructor; a value that is not a boxed
        /// UIntPtr throws InvalidCastException at the cast.
        /// </summary>
        public override void Assign(object value)
        {
            pointer = (UIntPtr)value;
            valueAccessor = WrapUIntPtr(pointer);
        }

        public override object ConvertToType(Type targetType, bool isUnsigned)
        {
            return valueAccessor.ConvertToType(targetType, isUnsigned);
        }

        public override float AsSingle()
        {
            return valueAccessor.AsSingle();
        }

        public override double AsDouble()
        {
            return valueAccessor.AsDouble();
        }

        public UIntPtrValue(UIntPtr value)
        {
            pointer = value;
            valueAccessor = WrapUIntPtr(pointer);
        }
    }

    private sealed partial class EnumValue : NumericValue
    {
        /// <summary>
        /// Int32Value or Int64Value holding the enum's underlying number; all numeric conversions
        /// are delegated to it.
        /// </summary>
        private ValueNode accessor;
        private Enum enumValue;

        public override object ConvertToType(Type targetType, bool isUnsigned)
        {
            return accessor.ConvertToType(targetType, isUnsigned);
        }

        public override double AsDouble()
        {
            return accessor.AsDouble();
        }

        public override float AsSingle()
        {
            return accessor.AsSingle();
        }

        /// <summary>
        /// Reads through the mirror with the width of a native pointer: AsInt32 on a 32-bit
        /// process, widened to long, and AsInt64 otherwise.
        /// </summary>
        public override IntPtr AsIntPtr()
        {
            long value;
            if (IntPtr.Size != 4)
            {
                value = AsInt64();
            }
            else
            {
                value = AsInt32();
            }
            return new IntPtr(value);
        }

        public override sbyte AsSByte()
        {
            return accessor.AsSByte();
        }

        public override ushort AsUInt16()
        {
            return accessor.AsUInt16();
        }

        /// <summary>
        /// The mirror type is chosen by the enum's underlying type. Signed types up to 32 bits are
        /// widened by value. Unsigned types up to 32 bits keep their bits in an int, so a
        /// uint-backed value of 0xFFFFFFFF is stored as -1. 64-bit types go into Int64Value, with
        /// UInt64 cast to long the same way. Any other type code throws InvalidOperationException.
        /// </summary>
        private static ValueNode WrapEnum(Enum value)
        {
            switch (value.GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new Int32Value(Convert.ToInt32(value));
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return new Int32Value((int)Convert.ToUInt32(value));
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    return new Int64Value((long)Convert.ToUInt64(value));
                default:
                    throw new InvalidOperationException();
            }
        }

        public override uint AsUInt32()
        {
            return accessor.AsUInt32();
        }

        public override ulong AsUInt64()
        {
            return accessor.AsUInt64();
        }

        public override TypeCode GetTypeCode()
        {
            return accessor.GetTypeCode();
        }

        public override ValueNode Dereference()
        {
            return new EnumValue(enumValue);
        }

        public override ValueNode AsUnsigned()
        {
            return accessor.AsUnsigned();
        }

        public override object GetRawValue()
        {
            return enumValue;
        }

        public override Type GetValueType()
        {
            return enumValue.GetType();
        }

        /// <summary>
        /// Mirrors AsIntPtr with unsigned reads: AsUInt32 on a 32-bit process, AsUInt64 otherwise.
        /// </summary>
        public override UIntPtr AsUIntPtr()
        {
            ulong value;
            if (IntPtr.Size == 4)
            {
                value = AsUInt32();
            }
            else
            {
                value = AsUInt64();
            }
            return new UIntPtr(value);
        }

        public override void Assign(object value)
        {
            // Null is rejected before the cast, because WrapEnum needs an enum instance to find
            // the underlying type.
            if (value == null)
            {
                throw new ArgumentException();
            }
            enumValue = (Enum)value;
            accessor = WrapEnum(enumValue);
        }

        public override int AsInt32()
        {
            return accessor.AsInt32();
        }

        public override byte AsByte()
        {
            return accessor.AsByte();
        }

        public override long AsInt64()
        {
            return accessor.AsInt64();
        }

        public override short AsInt16()
        {
            return accessor.AsInt16();
        }

        public EnumValue(Enum value)
        {
            enumValue = value;
            accessor = WrapEnum(enumValue);
        }
    }

    private sealed partial class PointerAccessor : MemberAccessor
    {
        /// <summary>
        /// Type that GetRawValue marshals out of memory at address; the numeric reads ignore it.
        /// </summary>
        private Type elementType;
        /// <summary>
        /// Unmanaged address read on every call; nothing is cached, so each call sees the memory's
        /// current contents, and the caller must keep the address valid.
        /// </summary>
        private IntPtr address;

        public override sbyte AsSByte()
        {
            // A single byte is reinterpreted as signed, so a stored 0xFF returns -1.
            return (sbyte)Marshal.ReadByte(address);
        }

        public override long AsInt64()
        {
            return Marshal.ReadInt64(address);
        }

        public override Type GetValueType()
        {
            return typeof(Pointer);
        }

        /// <summary>
        /// On a 32-bit process, four bytes are read and cast through uint, which zero-extends. A
        /// stored 0xFFFFFFFF gives 4294967295 rather than sign-extending to 0xFFFFFFFFFFFFFFFF. On
        /// 64-bit, all eight bytes are used as they are.
        /// </summary>
        public override UIntPtr AsUIntPtr()
        {
            long value;
            if (IntPtr.Size == 4)
            {
                value = (uint)Marshal.ReadInt32(address);
            }
            else
            {
                value = Marshal.ReadInt64(address);
            }
            return new UIntPtr((ulong)value);
        }

        /// <summary>
        /// The eight bytes are read as an integer and reinterpreted as a double through a byte
        /// array. Both BitConverter calls use the machine's byte order, so the stored bit pattern
        /// is kept exactly.
        /// </summary>
        public override double AsDouble()
        {
            byte[] bytes = BitConverter.GetBytes(Marshal.ReadInt64(address));
            return BitConverter.ToDouble(bytes, 0);
        }

        public override float AsSingle()
        {
            // Same bit-for-bit reinterpretation as AsDouble, using four bytes for a float.
            byte[] bytes = BitConverter.GetBytes(Marshal.ReadInt32(address));
            return BitConverter.ToSingle(bytes, 0);
        }

        public override object GetRawValue()
        {
            // Builds a managed copy of the elementType data at the address; later changes to that
            // copy do not reach the memory.
            return Marshal.PtrToStructure(address, elementType);
        }

        public override ValueNode Dereference()
        {
            return new PointerAccessor(address, elementType);
        }

        public PointerAccessor(IntPtr address, Type elementType)
        {
            this.address = address;
            this.elementType = elementType;
        }
    }
}
