using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
namespace SDL3
{
    public static partial class SDL
    {
        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static void SDL_SetAssertionHandler(SDL_AssertionHandler handler, nint userdata)
        {
            global::System.IntPtr __handler__gen_native;
            if (handler is null)
            {
                __handler__gen_native = 0;
            }
            else
            {
                __handler__gen_native = global::System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate<SDL_AssertionHandler>(handler);
            }
            SDL_SetAssertionHandler_native(__handler__gen_native, userdata);
            global::System.GC.KeepAlive(handler);
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static SDL_AssertionHandler SDL_GetDefaultAssertionHandler()
        {
            global::System.IntPtr __retVal_native = SDL_GetDefaultAssertionHandler_native();
            if (__retVal_native == 0)
            {
                return null;
            }
            return global::System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<SDL_AssertionHandler>(__retVal_native);
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDL_AssertionHandler SDL_GetAssertionHandler(out nint puserdata)
        {
            puserdata = 0;
            global::System.IntPtr __retVal_native;
            fixed (nint* puserdata_native__local = &puserdata)
            {
                __retVal_native = SDL_GetAssertionHandler_native(puserdata_native__local);
            }
            if (__retVal_native == 0)
            {
                return null;
            }
            return global::System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<SDL_AssertionHandler>(__retVal_native);
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_GetAsyncIOResult(nint queue, out SDL_AsyncIOOutcome outcome)
        {
            outcome = default;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (SDL_AsyncIOOutcome* outcome_native__local = &outcome)
            {
                __retVal = SDL_GetAsyncIOResult_native(queue, outcome_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_WaitAsyncIOResult(nint queue, out SDL_AsyncIOOutcome outcome, int timeoutMS)
        {
            outcome = default;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (SDL_AsyncIOOutcome* outcome_native__local = &outcome)
            {
                __retVal = SDL_WaitAsyncIOResult_native(queue, outcome_native__local, timeoutMS);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_CompareAndSwapAtomicInt(ref SDL_AtomicInt a, int oldval, int newval)
        {
            global::SDL3.SDL.SDLBool __retVal;
            fixed (SDL_AtomicInt* a_native__local = &a)
            {
                __retVal = SDL_CompareAndSwapAtomicInt_native(a_native__local, oldval, newval);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe int SDL_SetAtomicInt(ref SDL_AtomicInt a, int v)
        {
            global::System.Int32 __retVal;
            fixed (global::SDL3.SDL.SDL_AtomicInt* a_native__local = &a)
            {
                __retVal = SDL_SetAtomicInt_native(a_native__local, v);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe int SDL_GetAtomicInt(ref SDL_AtomicInt a)
        {
            global::System.Int32 __retVal;
            fixed (global::SDL3.SDL.SDL_AtomicInt* a_native__local = &a)
            {
                __retVal = SDL_GetAtomicInt_native(a_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe int SDL_AddAtomicInt(ref SDL_AtomicInt a, int v)
        {
            global::System.Int32 __retVal;
            fixed (global::SDL3.SDL.SDL_AtomicInt* a_native__local = &a)
            {
                __retVal = SDL_AddAtomicInt_native(a_native__local, v);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_CompareAndSwapAtomicU32(ref SDL_AtomicU32 a, uint oldval, uint newval)
        {
            global::SDL3.SDL.SDLBool __retVal;
            fixed (SDL_AtomicU32* a_native__local = &a)
            {
                __retVal = SDL_CompareAndSwapAtomicU32_native(a_native__local, oldval, newval);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe uint SDL_SetAtomicU32(ref SDL_AtomicU32 a, uint v)
        {
            global::System.UInt32 __retVal;
            fixed (global::SDL3.SDL.SDL_AtomicU32* a_native__local = &a)
            {
                __retVal = SDL_SetAtomicU32_native(a_native__local, v);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe uint SDL_GetAtomicU32(ref SDL_AtomicU32 a)
        {
            global::System.UInt32 __retVal;
            fixed (global::SDL3.SDL.SDL_AtomicU32* a_native__local = &a)
            {
                __retVal = SDL_GetAtomicU32_native(a_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_CompareAndSwapAtomicPointer(ref nint a, nint oldval, nint newval)
        {
            global::SDL3.SDL.SDLBool __retVal;
            fixed (nint* a_native__local = &a)
            {
                __retVal = SDL_CompareAndSwapAtomicPointer_native(a_native__local, oldval, newval);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe nint SDL_SetAtomicPointer(ref nint a, nint v)
        {
            global::System.IntPtr __retVal;
            fixed (nint* a_native__local = &a)
            {
                __retVal = SDL_SetAtomicPointer_native(a_native__local, v);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe nint SDL_GetAtomicPointer(ref nint a)
        {
            global::System.IntPtr __retVal;
            fixed (nint* a_native__local = &a)
            {
                __retVal = SDL_GetAtomicPointer_native(a_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3", StringMarshalling = StringMarshalling.Utf8)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        [return: MarshalUsing(typeof(SDLOwnedStringMarshaller))]
        public static unsafe string SDL_GetError()
        {
            global::System.IntPtr __retVal = SDL_GetError_native();
            string __retVal_managed = global::SDL3.SDL.SDLOwnedStringMarshaller.ConvertToManaged(__retVal);
            return __retVal_managed;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static SDLBool SDL_EnumerateProperties(uint props, SDL_EnumeratePropertiesCallback callback, nint userdata)
        {
            global::System.IntPtr __callback_native;
            if (callback is null)
            {
                __callback_native = 0;
            }
            else
            {
                __callback_native = global::System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate<SDL_EnumeratePropertiesCallback>(callback);
            }
            global::SDL3.SDL.SDLBool __retVal = SDL_EnumerateProperties_native(props, __callback_native, userdata);
            global::System.GC.KeepAlive(callback);
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3", StringMarshalling = StringMarshalling.Utf8)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        [return: MarshalUsing(typeof(SDLOwnedStringMarshaller))]
        public static unsafe string SDL_GetThreadName(nint thread)
        {
            global::System.IntPtr __retVal = SDL_GetThreadName_native(thread);
            string __retVal_managed = global::SDL3.SDL.SDLOwnedStringMarshaller.ConvertToManaged(__retVal);
            return __retVal_managed;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static SDLBool SDL_SetTLS(nint id, nint value, SDL_TLSDestructorCallback? destructor)
        {
            global::System.IntPtr __destructor_native;
            if (destructor is null)
            {
                __destructor_native = 0;
            }
            else
            {
                __destructor_native = global::System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate<SDL_TLSDestructorCallback>(destructor);
            }
            global::SDL3.SDL.SDLBool __retVal = SDL_SetTLS_native(id, value, __destructor_native);
            global::System.GC.KeepAlive(destructor);
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ShouldInit(ref SDL_InitState state)
        {
            global::SDL3.SDL.SDLBool __retVal;
            fixed (SDL_InitState* state_native__local = &state)
            {
                __retVal = SDL_ShouldInit_native(state_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ShouldQuit(ref SDL_InitState state)
        {
            global::SDL3.SDL.SDLBool __retVal;
            fixed (SDL_InitState* state_native__local = &state)
            {
                __retVal = SDL_ShouldQuit_native(state_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe void SDL_SetInitialized(ref SDL_InitState state, SDLBool initialized)
        {
            fixed (SDL_InitState* state_native__local = &state)
            {
                SDL_SetInitialized_native(state_native__local, initialized);
            }
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe nint SDL_OpenIO(ref SDL_IOStreamInterface iface, nint userdata)
        {
            nint __retVal;
            fixed (SDL_IOStreamInterface* iface_native__local = &iface)
            {
                __retVal = SDL_OpenIO_native(iface_native__local, userdata);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe nint SDL_LoadFile_IO(nint src, out nuint datasize, SDLBool closeio)
        {
            datasize = 0;
            global::System.IntPtr __retVal;
            fixed (nuint* datasize_native__local = &datasize)
            {
                __retVal = SDL_LoadFile_IO_native(src, datasize_native__local, closeio);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadU8(nint src, out byte value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (byte* value_native__local = &value)
            {
                __retVal = SDL_ReadU8_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadS8(nint src, out sbyte value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (sbyte* value_native__local = &value)
            {
                __retVal = SDL_ReadS8_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadU16LE(nint src, out ushort value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (ushort* value_native__local = &value)
            {
                __retVal = SDL_ReadU16LE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadS16LE(nint src, out short value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (short* value_native__local = &value)
            {
                __retVal = SDL_ReadS16LE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadU16BE(nint src, out ushort value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (ushort* value_native__local = &value)
            {
                __retVal = SDL_ReadU16BE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadS16BE(nint src, out short value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (short* value_native__local = &value)
            {
                __retVal = SDL_ReadS16BE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadU32LE(nint src, out uint value)
        {
            value = 0u;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (uint* value_native__local = &value)
            {
                __retVal = SDL_ReadU32LE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadS32LE(nint src, out int value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (int* value_native__local = &value)
            {
                __retVal = SDL_ReadS32LE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadU32BE(nint src, out uint value)
        {
            value = 0u;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (uint* value_native__local = &value)
            {
                __retVal = SDL_ReadU32BE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadS32BE(nint src, out int value)
        {
            value = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (int* value_native__local = &value)
            {
                __retVal = SDL_ReadS32BE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadU64LE(nint src, out ulong value)
        {
            value = 0ul;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (ulong* value_native__local = &value)
            {
                __retVal = SDL_ReadU64LE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadS64LE(nint src, out long value)
        {
            value = 0L;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (long* value_native__local = &value)
            {
                __retVal = SDL_ReadS64LE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadU64BE(nint src, out ulong value)
        {
            value = 0ul;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (ulong* value_native__local = &value)
            {
                __retVal = SDL_ReadU64BE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_ReadS64BE(nint src, out long value)
        {
            value = 0L;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (long* value_native__local = &value)
            {
                __retVal = SDL_ReadS64BE_native(src, value_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3", StringMarshalling = StringMarshalling.Utf8)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        [return: MarshalUsing(typeof(SDLOwnedStringMarshaller))]
        public static unsafe string SDL_GetAudioDriver(int index)
        {
            global::System.IntPtr __retVal = SDL_GetAudioDriver_native(index);
            string __retVal_managed = global::SDL3.SDL.SDLOwnedStringMarshaller.ConvertToManaged(__retVal);
            return __retVal_managed;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3", StringMarshalling = StringMarshalling.Utf8)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        [return: MarshalUsing(typeof(SDLOwnedStringMarshaller))]
        public static unsafe string SDL_GetCurrentAudioDriver()
        {
            global::System.IntPtr __retVal = SDL_GetCurrentAudioDriver_native();
            string __retVal_managed = global::SDL3.SDL.SDLOwnedStringMarshaller.ConvertToManaged(__retVal);
            return __retVal_managed;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe nint SDL_GetAudioPlaybackDevices(out int count)
        {
            count = 0;
            global::System.IntPtr __retVal;
            fixed (int* count_native__local = &count)
            {
                __retVal = SDL_GetAudioPlaybackDevices_native(count_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe nint SDL_GetAudioRecordingDevices(out int count)
        {
            count = 0;
            global::System.IntPtr __retVal;
            fixed (int* count_native__local = &count)
            {
                __retVal = SDL_GetAudioRecordingDevices_native(count_native__local);
            }
            return __retVal;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3", StringMarshalling = StringMarshalling.Utf8)]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        [return: MarshalUsing(typeof(SDLOwnedStringMarshaller))]
        public static unsafe string SDL_GetAudioDeviceName(uint devid)
        {
            global::System.IntPtr __retVal = SDL_GetAudioDeviceName_native(devid);
            string __retVal_managed = global::SDL3.SDL.SDLOwnedStringMarshaller.ConvertToManaged(__retVal);
            return __retVal_managed;
        }

        [GeneratedCode("Microsoft.Interop.LibraryImportGenerator", "10.0.15.3008")]
        [LibraryImport("SDL3")]
        [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
        [SkipLocalsInit]
        public static unsafe SDLBool SDL_GetAudioDeviceFormat(uint devid, out SDL_AudioSpec spec, out int sample_frames)
        {
            spec = default;
            sample_frames = 0;
            global::SDL3.SDL.SDLBool __retVal;
            fixed (int* sample_frames_native__local = &sample_frames)
            {
                fixed (SDL_AudioSpec* spec_native__local = &spec)
                {
                    __retVal = SDL_GetAudioDeviceFormat_native(devid, spec_native__local, sample_frames_native__local);
                }
            }
            return __retVal;
        }
    }
}
