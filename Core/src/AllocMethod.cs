/*
 * Lists two allocation methods, HGlobal and CoTaskMem, as an internal enum.
 */
using System;
using BOOL = System.Int32;
using DWORD = System.UInt32;
using System.Runtime.CompilerServices;

namespace Core
{
	internal enum AllocMethod
	{
		HGlobal,
		CoTaskMem
	};
}
