/*
 * Copies managed arrays into CoTaskMem blocks and back, either as inline structs or as pointers to
 * separately allocated Unicode strings. ArrayToPtr first frees whatever block and elements a
 * pointer/count pair already holds, then writes the new array, and PtrToArray reads elements back
 * by index. A private marshaler chosen by the UnmanagedType argument supplies the element size and
 * the per-element free, write and read steps.
 */
using System;
using System.Runtime.InteropServices;

namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	public static class MarshalUtils
	{
		/// <summary>
		/// ptr and size must describe a block from an earlier call, or be zero, because size is
		/// used to free the old elements. A null array leaves both zeroed; otherwise a block of
		/// ElemSize times the array length is allocated and each element is written into it.
		/// </summary>
		public static void ArrayToPtr<T>(T[] array, UnmanagedType type, ref IntPtr ptr, ref int size)
		{
			var marshaler = ArrayElementMarshaler<T>.Get(type);
			
			if (!ptr.Equals(IntPtr.Zero))
			{
				for (int i = 0; i < size; i++) marshaler.FreeElem(ptr, i);
				Marshal.FreeCoTaskMem(ptr);
			}

			if (array == null)
			{
				ptr = IntPtr.Zero;
				size = 0;
				return;
			}

			size = array.Length;
			ptr = Marshal.AllocCoTaskMem(marshaler.ElemSize * size);

			for (int i = 0; i < size; i++)
				marshaler.WriteElem(ptr, i, array[i]);
		}

		public static void ArrayToPtr<T>(T[] array, UnmanagedType type, ref IntPtr ptr, ref uint size)
		{
			// Routes through the int overload so the native ULONG count fields can be passed
			// directly by ref.
			int s = (int)size;
			ArrayToPtr(array, type, ref ptr, ref s);
			size = (uint)s;
		}

		public static T[] PtrToArray<T>(UnmanagedType type, IntPtr ptr, int size)
		{
			// A zero pointer gives null, not an empty array, even when size is nonzero.
			if (ptr.Equals(IntPtr.Zero)) return null;

			var result = new T[size];
			var marshaler = ArrayElementMarshaler<T>.Get(type);

			for (int i = 0; i < size; i++)
				result[i] = marshaler.ReadElem(ptr, i);

			return result;
		}

		public static T[] PtrToArray<T>(UnmanagedType type, IntPtr ptr, uint size)
		{
			return PtrToArray<T>(type, ptr, (int)size);
		}

		public static T PtrToStructure<T>(IntPtr addr) where T : struct
		{
			return (T)Marshal.PtrToStructure(addr, typeof(T));
		}

		private abstract class ArrayElementMarshaler<T>
		{
			public abstract int ElemSize { get; }
			public abstract void FreeElem(IntPtr ptr, int idx);
			public abstract void WriteElem(IntPtr ptr, int idx, T elem);
			public abstract T ReadElem(IntPtr ptr, int idx);

			protected IntPtr GetElemPtr(IntPtr ptr, int idx)
			{
				// Elements sit back to back; with an ElemSize of 8, index 2 is at ptr + 16.
				return new IntPtr(ptr.ToInt64() + ElemSize * idx);
			}

			public static ArrayElementMarshaler<T> Get(UnmanagedType type)
			{
				switch (type)
				{
					case UnmanagedType.LPWStr:
						if (!typeof(T).Equals(typeof(string))) throw new InvalidOperationException();
						return (ArrayElementMarshaler<T>)(object)new LPWStrArrayElementMarshaler();
					case UnmanagedType.Struct:
						if (!typeof(T).IsValueType) throw new InvalidOperationException();
						// Created through reflection because StructArrayElementMarshaler requires
						// a struct constraint that T does not carry here.
						return (ArrayElementMarshaler<T>)System.Activator.CreateInstance(typeof(StructArrayElementMarshaler<>).MakeGenericType(typeof(T)));
				}

				// Any other UnmanagedType throws, as does a T that does not fit the chosen kind.
				throw new InvalidOperationException();
			}
		}

		private class StructArrayElementMarshaler<T> : ArrayElementMarshaler<T> where T : struct
		{
			public override int ElemSize
			{
				get { return Marshal.SizeOf(typeof(T)); }
			}

			public override void FreeElem(IntPtr ptr, int idx)
			{
				Marshal.DestroyStructure(GetElemPtr(ptr, idx), typeof(T));
			}

			public override void WriteElem(IntPtr ptr, int idx, T elem)
			{
				// false because the block is freshly allocated and holds nothing to free.
				Marshal.StructureToPtr(elem, GetElemPtr(ptr, idx), false);
			}

			public override T ReadElem(IntPtr ptr, int idx)
			{
				return PtrToStructure<T>(GetElemPtr(ptr, idx));
			}
		}

		private class LPWStrArrayElementMarshaler : ArrayElementMarshaler<string>
		{
			public override int ElemSize
			{
				get { return IntPtr.Size; }
			}

			public override void FreeElem(IntPtr ptr, int idx)
			{
				// Each slot owns its own string allocation, which is freed before the array block
				// itself.
				Marshal.FreeCoTaskMem(Marshal.ReadIntPtr(GetElemPtr(ptr, idx)));
			}

			public override void WriteElem(IntPtr ptr, int idx, string elem)
			{
				Marshal.WriteIntPtr(GetElemPtr(ptr, idx), Marshal.StringToCoTaskMemUni(elem));
			}

			public override string ReadElem(IntPtr ptr, int idx)
			{
				return Marshal.PtrToStringUni(Marshal.ReadIntPtr(GetElemPtr(ptr, idx)));
			}
		}
	}
}
