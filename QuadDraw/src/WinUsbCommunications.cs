/*
 * Drives a USB device through WinUSB by building standard eight-byte setup packets and sending one
 * control transfer per command, plus bulk and interrupt pipe reads and writes. The usual order of
 * calls is GetDeviceHandle to open the device path as an overlapped file handle, then
 * InitializeDevice to turn it into a WinUSB interface handle and record the pipe IDs in a
 * DeviceInfo, then the Do... and transfer methods, and finally CloseDeviceHandle. Most vendor
 * command methods and DoControlTransfer serialize on the static CTLock, while WinUSB setup, pipe
 * policies and pipe reads serialize on the per-instance WinUSBDeviceLock. Every method that
 * catches an exception hands it to DisplayException and rethrows it.
 */
using System;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace QuadDraw
{
    //http://msdn.microsoft.com/en-us/library/windows/hardware/ff540284(v=vs.85).aspx

    internal sealed class WinUsbCommunications
    {
        /// <summary>
        /// Passed as the name argument to DisplayException by every catch block in this class, so
        /// all reported errors carry the same module label.
        /// </summary>
        const string ModuleName = "WinUSB Device";

        // Object used to synchronize control transfer accesses to USB device
        static object CTLock = new object();
        /// <summary>
        /// Per-instance lock held around WinUsb_Initialize, pipe policy calls, the descriptor read
        /// and pipe reads. Monitor locks are re-entrant on one thread, so InitializeDevice can call
        /// SetPipePolicy, which takes this same lock again, without deadlocking. CTLock, being
        /// static, serializes control transfers across every instance instead.
        /// </summary>
        object WinUSBDeviceLock = new object();

        /// <summary>
        /// These code access security attributes require unmanaged code permission from callers and
        /// from any derived class, because the type wraps a native WinUSB interface handle.
        /// </summary>
        [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        internal class SafeWinUsbHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Passing true marks the instance as owning its native handle, so ReleaseHandle runs
            /// when it is closed, disposed or finalized. A new instance holds zero, so IsInvalid
            /// reports true until a native call such as WinUsb_Initialize assigns a real value
            /// through the ref parameter.
            /// </summary>
            internal SafeWinUsbHandle() : base(true)
            {
                SetHandle(handle);
                handle = IntPtr.Zero;
            }

            /// <summary>
            /// Declares that a failed release leaves process state consistent, which the runtime
            /// relies on when it runs ReleaseHandle inside a constrained execution region.
            /// </summary>
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
            protected override bool ReleaseHandle()
            {
                // The value is copied first so the pointer handed to WinUsb_Free is the one held
                // on entry; zeroing the field of a valid handle makes IsInvalid true afterwards.
                // The boolean from WinUsb_Free becomes the release result, and false signals a
                // failed release to the runtime.
                IntPtr handleToFree = handle;
                if (!IsInvalid)
                {
                    handle = IntPtr.Zero;
                }
                return NativeMethods.WinUsb_Free(handleToFree);
            }

            /// <summary>
            /// Both zero and minus one count as invalid. Every transfer method in this class checks
            /// this property and returns false without touching the native API when it is true.
            /// </summary>
            public override Boolean IsInvalid
            {
                get
                {
                    if (handle == new IntPtr(0))
                        return true;
                    else if (handle == new IntPtr(-1))
                        return true;
                    else
                        return false;
                }
            }

            /// <summary>
            /// Exposes the raw pointer for callers that need it, throwing a plain Exception instead
            /// of returning zero or minus one when the handle is not usable.
            /// </summary>
            public IntPtr GetHandle()
            {
                if (IsInvalid)
                {
                    throw new Exception("The handle is invalid.");
                }
                else
                {
                    return handle;
                }
            }
        }

        /// <summary>
        /// Holds the pipe IDs that InitializeDevice finds on alternate setting 0 and the speed byte
        /// that QueryDeviceSpeed reads. A pipe kind the interface does not expose keeps the default
        /// 0, and the send and receive methods use these fields as the pipe to address.
        /// </summary>
        public class DeviceInfo
        {
            internal Byte BulkInPipe;
            internal Byte BulkOutPipe;
            internal Byte InterruptInPipe;
            internal Byte InterruptOutPipe;
            internal UInt32 DeviceSpeed;
        }

        /// <summary>
        /// P/Invoke declarations for winusb.dll. SetLastError is true on each import, so after a
        /// false result Marshal.GetLastWin32Error returns the Win32 error code set by the call.
        /// </summary>
        internal static class NativeMethods
        {
            /// <summary>
            /// Information type passed to WinUsb_QueryDeviceInformation by QueryDeviceSpeed to ask
            /// for the device speed.
            /// </summary>
            internal const UInt32 DEVICE_SPEED = 1;

            //***
            // API function: WinUsb_ControlTransfer
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_ControlTransfer(SafeWinUsbHandle InterfaceHandle, WINUSB_SETUP_PACKET SetupPacket, Byte[] Buffer, UInt32 BufferLength, ref UInt32 LengthTransferred, IntPtr Overlapped);

            //***
            // API function: WinUsb_Free
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_Free(IntPtr InterfaceHandle);

            //***
            // API function: WinUsb_Initialize
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_Initialize(SafeFileHandle DeviceHandle, ref SafeWinUsbHandle InterfaceHandle);

            //***
            // API function: WinUsb_QueryDeviceInformation
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_QueryDeviceInformation(SafeWinUsbHandle InterfaceHandle, UInt32 InformationType, ref UInt32 BufferLength, ref Byte Buffer);

            //***
            // API function: WinUsb_QueryInterfaceSettings
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_QueryInterfaceSettings(SafeWinUsbHandle InterfaceHandle, Byte AlternateInterfaceNumber, ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

            //***
            // API function: WinUsb_QueryPipe
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_QueryPipe(SafeWinUsbHandle InterfaceHandle, Byte AlternateInterfaceNumber, Byte PipeIndex, ref WINUSB_PIPE_INFORMATION PipeInformation);

            //***
            // API function: WinUsb_ReadPipe
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_ReadPipe(SafeWinUsbHandle InterfaceHandle, Byte PipeID, Byte[] Buffer, UInt32 BufferLength, ref UInt32 LengthTransferred, IntPtr Overlapped);

            //***
            // API function: WinUsb_SetPipePolicy
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_SetPipePolicy(SafeWinUsbHandle InterfaceHandle, Byte PipeID, UInt32 PolicyType, UInt32 ValueLength, ref byte Value);

            //***
            // API function: WinUsb_SetPipePolicy
            //***
            [DllImport("winusb.dll", EntryPoint = "WinUsb_SetPipePolicy", SetLastError = true)]
            internal static extern Boolean WinUsb_SetPipePolicy1(SafeWinUsbHandle InterfaceHandle, Byte PipeID, UInt32 PolicyType, UInt32 ValueLength, ref UInt32 Value);

            //***
            // API function: WinUsb_WritePipe
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_WritePipe(SafeWinUsbHandle InterfaceHandle, Byte PipeID, Byte[] Buffer, UInt32 BufferLength, ref UInt32 LengthTransferred, IntPtr Overlapped);

            /// <summary>
            /// Bit 7 of an endpoint address gives the transfer direction. For example 0x81 &amp;
            /// 0x80 is 0x80, an IN endpoint, while 0x02 &amp; 0x80 is 0, an OUT endpoint;
            /// UsbEndpointDirectionIn and UsbEndpointDirectionOut test this bit.
            /// </summary>
            internal const Byte USB_ENDPOINT_DIRECTION_MASK = 0X80;
            /// <summary>
            /// Language ID that GetDescriptor always passes to the descriptor request.
            /// </summary>
            internal const UInt16 LANGUAGE_ID_EN = 0;
            /// <summary>
            /// Descriptor index that GetDescriptor always passes, so only the first descriptor of
            /// the requested type is read.
            /// </summary>
            internal const Byte USB_DESCRIPTOR_INDEX_0 = 0;

            /// <summary>
            /// Descriptor type codes as defined in chapter 9 of the USB specification; a value is
            /// cast to a byte to form the descriptor type argument.
            /// </summary>
            internal enum DESCRIPTOR_TYPE
            {
                DEVICE = 0x01,
                CONFIGURATION = 0x02,
                STRING = 0x03,
                INTERFACE = 0x04,
                ENDPOINT = 0x05
            }

            //***
            // API function: WinUsb_GetDescriptor
            //***
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUSB_GetDescriptor( SafeWinUsbHandle InterfaceHandle, Byte DescriptorType, Byte Index, UInt16 LanguageID, ref Byte[] Buffer, UInt32 BufferLength, ref UInt32 LengthTransferred);

            /// <summary>
            /// WinUSB pipe policy codes passed as the PolicyType argument of WinUsb_SetPipePolicy.
            /// InitializeDevice sets only IGNORE_SHORT_PACKETS, with a one-byte value, and
            /// PIPE_TRANSFER_TIMEOUT, with a four-byte value.
            /// </summary>
            internal enum POLICY_TYPE
            {
                SHORT_PACKET_TERMINATE = 0x01,
                AUTO_CLEAR_STALL = 0x02,
                PIPE_TRANSFER_TIMEOUT = 0x03,
                IGNORE_SHORT_PACKETS = 0x04,
                ALLOW_PARTIAL_READS = 0x05,
                AUTO_FLUSH = 0x06,
                RAW_IO = 0x07
            }

            /// <summary>
            /// Declaration order gives Control 0, Isochronous 1, Bulk 2 and Interrupt 3, which must
            /// match the native pipe type values that WinUsb_QueryPipe writes into
            /// WINUSB_PIPE_INFORMATION.PipeType.
            /// </summary>
            internal enum USBD_PIPE_TYPE
            {
                UsbdPipeTypeControl,
                UsbdPipeTypeIsochronous,
                UsbdPipeTypeBulk,
                UsbdPipeTypeInterrupt
            }

            internal struct USB_CONFIGURATION_DESCRIPTOR
            {
                internal Byte bLength;
                internal Byte bDescriptorType;
                internal UInt16 wTotalLength;
                internal Byte bNumInterfaces;
                internal Byte bConfigurationValue;
                internal Byte iConfiguration;
                internal Byte bmAttributes;
                internal Byte MaxPower;
            }

            internal struct USB_DEVICE_DESCRIPTOR
            {
                internal Byte bLength;
                internal Byte bDescriptorType;
                internal UInt16 bcdUSB;
                internal Byte bDeviceClass;
                internal Byte bDeviceSubClass;
                internal Byte bConfigurationValue;
                internal Byte bDeviceProtocol;
                internal Byte bMaxPacketSize0;
                internal UInt16 idVendor;
                internal UInt16 idProduct;
                internal UInt16 bcdDevice;
                internal Byte iManufacturer;
                internal Byte iProduct;
                internal Byte iSerialNumber;
                internal Byte bNumConfigurations;
            }

            /// <summary>
            /// Speed codes start at 1, so the raw byte stored in DeviceInfo.DeviceSpeed maps onto
            /// these names, for example 3 for high speed.
            /// </summary>
            internal enum USB_DEVICE_SPEED
            {
                UsbLowSpeed = 1,
                UsbFullSpeed,
                UsbHighSpeed
            }

            internal struct USB_ENDPOINT_DESCRIPTOR
            {
                internal Byte bLength;
                internal Byte bDescriptorType;
                internal Byte bEndpointAddress;
                internal Byte bmAttributes;
                internal UInt16 wMaxPacketSize;
                internal Byte bInterval;
            }

            /// <summary>
            /// Filled by WinUsb_QueryInterfaceSettings; InitializeDevice reads only bNumEndpoints,
            /// which bounds its pipe enumeration loop.
            /// </summary>
            internal struct USB_INTERFACE_DESCRIPTOR
            {
                internal Byte bLength;
                internal Byte bDescriptorType;
                internal Byte bInterfaceNumber;
                internal Byte bAlternateSetting;
                internal Byte bNumEndpoints;
                internal Byte bInterfaceClass;
                internal Byte bInterfaceSubClass;
                internal Byte bInterfaceProtocol;
                internal Byte iInterface;
            }

            /// <summary>
            /// Filled by WinUsb_QueryPipe for one pipe index; InitializeDevice classifies each pipe
            /// by PipeType together with bit 7 of PipeId.
            /// </summary>
            internal struct WINUSB_PIPE_INFORMATION
            {
                internal USBD_PIPE_TYPE PipeType;
                internal Byte PipeId;
                internal UInt16 MaximumPacketSize;
                internal Byte Interval;
            }

            /// <summary>
            /// Pack = 1 keeps the five fields at 1 + 1 + 2 + 2 + 2 = 8 bytes with no padding, the
            /// size of a USB setup packet, and the struct is passed by value to
            /// WinUsb_ControlTransfer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            internal struct WINUSB_SETUP_PACKET
            {
                internal Byte RequestType;
                internal Byte Request;
                internal UInt16 Value;
                internal UInt16 Index;
                internal UInt16 Length;
            }
        }

        /// <summary>
        /// Sends the DFU DETACH class request (code 0) to the given interface with the detach
        /// timeout in wValue and no data stage. An invalid handle yields false without a transfer,
        /// and this method does not take CTLock.
        /// </summary>
        internal bool DoDFU_DETACH(SafeWinUsbHandle winUsbHandle, UInt16 wTimeout, UInt16 @interface)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                // 0x21 means host-to-device direction, class type and interface recipient, which
                // the DFU requests sent from the host use.
                aPacket.RequestType = 0x21;
                aPacket.Request = 0;
                aPacket.Value = wTimeout;
                aPacket.Index = @interface;
                aPacket.Length = 0;

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    // Passing a null buffer together with a length of 0 makes this a setup-only
                    // transfer with no data stage.
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                }
                return success;
                }
                catch (Exception ex)
                {
                    // The exception is reported first and then rethrown with a bare throw, so the
                    // caller still receives the original exception and stack trace.
                    DisplayException(ModuleName, ex);
                    throw;
                }
            }

        /// <summary>
        /// Sends DFU DNLOAD (request 1) with the block number in wValue and writes the first length
        /// bytes of fw in the data stage. The array is only read here, so the caller must supply at
        /// least length bytes; the ref parameter is never reassigned.
        /// </summary>
        internal bool DoDFU_DNLOAD(SafeWinUsbHandle winUsbHandle, UInt16 wBlockNum, UInt16 @interface, UInt16 length, ref byte[] fw)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x21;
                aPacket.Request = 1;
                aPacket.Value = wBlockNum;
                aPacket.Index = @interface;
                aPacket.Length = length;

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, fw, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends DFU UPLOAD (request 2) and reads length bytes from the device. 0xa1 means
        /// device-to-host, class type, interface recipient, and wValue is fixed at 0 here.
        /// </summary>
        internal bool DoDFU_UPLOAD(SafeWinUsbHandle winUsbHandle, UInt16 @interface, UInt16 length, ref byte[] fw)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xa1;
                aPacket.Request = 2;
                aPacket.Value = 0;
                aPacket.Index = @interface;
                aPacket.Length = length;
                // The caller's array is replaced before the transfer, so earlier contents are lost
                // and an invalid handle leaves a zero-filled array of length bytes with a false
                // result.
                fw = new byte[length];

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, fw, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends DFU GETSTATUS (request 3), which returns six bytes from the device into a freshly
        /// allocated status array; the array is replaced even when the handle is invalid.
        /// </summary>
        internal bool DoDFU_GETSTATUS(SafeWinUsbHandle winUsbHandle, UInt16 @interface, ref byte[] status)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xA1;
                aPacket.Request = 3;
                aPacket.Value = 0;
                aPacket.Index = @interface;
                aPacket.Length = 6;
                status = new byte[6];

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, status, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends DFU CLRSTATUS (request 4) with no data stage, addressed to the given interface
        /// through wIndex.
        /// </summary>
        internal bool DoDFU_CLRSTATUS(SafeWinUsbHandle winUsbHandle, UInt16 @interface)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x21;
                aPacket.Request = 4;
                aPacket.Value = 0;
                aPacket.Index = @interface;
                aPacket.Length = 0;

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends DFU GETSTATE (request 5), which reads a single byte into a new one-element state
        /// array that replaces the caller's array.
        /// </summary>
        internal bool DoDFU_GETSTATE(SafeWinUsbHandle winUsbHandle, UInt16 @interface, ref byte[] state)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xA1;
                aPacket.Request = 5;
                aPacket.Value = 0;
                aPacket.Index = @interface;
                aPacket.Length = 1;
                state = new byte[1];

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, state, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends DFU ABORT (request 6) with no data stage; like the other DFU methods it sends
        /// without taking CTLock.
        /// </summary>
        internal bool DoDFU_ABORT(SafeWinUsbHandle winUsbHandle, UInt16 @interface)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x21;
                aPacket.Request = 6;
                aPacket.Value = 0;
                aPacket.Index = @interface;
                aPacket.Length = 0;

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        //***
        // Description:
        //		Perform a (USB Control) Control Transfer.
        // Returns:
        //		Boolean.
        //***
        internal Boolean DoControlTransfer(SafeWinUsbHandle winUsbHandle, QuadraMAX.Requests request, Byte requestType, UInt16 value, UInt16 index, UInt16 length, ref Byte[] aInfo, ref UInt32 bytesReturned)
        {
            try
            {
                // http://msdn.microsoft.com/en-us/library/aa509762.aspx 	
                // See Ch9.pdf, page 237 for the SETUP Packet.
                // The fields of the setup packet are defined by the USB specification
                // except for the Length member. WinUSB requires the setup packet to contain
                // a count of the number of bytes the packet contains.
                //
                // bmRequestType: Type[6:5] is Standard = 00b, Class = 01b, Vendor Specific = 10b.
                //				  Direction[7] is Host to Device = 0, Device to Host = 1.
                // bRequest: Request code such as 1Bh (GET_Report).
                // wValue: varies according to request. LSB and MSB order according to USB specification.
                // wIndex: varies according to request: typically used to pass an index or offset.
                // wLength: number of bytes to transfer from/to the device/host if there is a data stage.

                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = requestType;
                // The request enum value is narrowed to a byte to fill bRequest, so only its low
                // eight bits reach the device.
                aPacket.Request = (byte)request;
                aPacket.Value = value;
                aPacket.Index = index;
                aPacket.Length = length;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                // CTLock is static, so this excludes control transfers issued through any
                // instance. Returning from inside the lock block still releases the monitor.
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        // aInfo must hold at least length bytes for a read or supply them for a
                        // write; bytesReturned receives the count the device actually transferred.
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, aInfo, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Reads 44 bytes of vendor information from the device. 0xc0 means device-to-host, vendor
        /// type and device recipient; aInfo is replaced with a new 44-byte array before the
        /// transfer.
        /// </summary>
        internal bool DoGetInfo(SafeWinUsbHandle winUsbHandle, ref byte[] aInfo)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xc0;
                aPacket.Request = (byte)QuadraMAX.Requests.GetInfo;
                aPacket.Value = 0;
                aPacket.Index = 0;
                aPacket.Length = 44;
                aInfo = new byte[aPacket.Length];

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, aInfo, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends a vendor request with no data stage. 0x40 means host-to-device, vendor type and
        /// device recipient, and the byte argument is widened into wValue, so 1 becomes 0x0001.
        /// </summary>
        internal bool DoMaintenanceMode(SafeWinUsbHandle winUsbHandle, byte value)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.MaintenanceMode;
                aPacket.Value = value;
                aPacket.Index = 0;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Vendor command with no data stage that carries value in wValue and the port number in
        /// wIndex.
        /// </summary>
        internal bool DoSetRawLoad(SafeWinUsbHandle winUsbHandle, UInt16 value, UInt16 portNum)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SetRawLoad;
                aPacket.Value = value;
                aPacket.Index = portNum;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Vendor command with no data stage that carries the state argument in wValue and 0 in
        /// wIndex.
        /// </summary>
        internal bool DoSetDroopDropMode(SafeWinUsbHandle winUsbHandle, UInt16 state)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SetDroopDropMode;
                aPacket.Value = state;
                aPacket.Index = 0;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Vendor command with no data stage that carries the test number in wValue.
        /// </summary>
        internal bool DoTestCable(SafeWinUsbHandle winUsbHandle, UInt16 testNum)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.TestCable;
                aPacket.Value = testNum;
                aPacket.Index = 0;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Vendor command with every setup field except bRequest set to zero and no data stage.
        /// </summary>
        internal bool DoIdentifyUnit(SafeWinUsbHandle winUsbHandle)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.IdentifyUnit;
                aPacket.Value = 0;
                aPacket.Index = 0;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends the firmware bytes in one control transfer with state in wValue and the port
        /// number in wIndex. A null firmware array sends a setup-only packet with length 0.
        /// </summary>
        internal bool DoUpdatePDControllerFirmware(SafeWinUsbHandle winUsbHandle, UInt16 portNum, UInt16 state, byte[] firmware)
        {
            UInt32 bytesReturned = 0;

            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.UpdatePDControllerFW;
                aPacket.Value = state;
                aPacket.Index = portNum;
                if (firmware == null)
                {
                    aPacket.Length = 0;
                }
                else
                {
                    // The cast keeps only the low 16 bits in the default unchecked context; for
                    // example a 70000-byte array gives 70000 - 65536 = 4464 as wLength.
                    aPacket.Length = (UInt16)firmware.Length;
                }

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, firmware, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends state in wValue and the port in wIndex, followed by a two-byte data stage that
        /// carries the watch flags.
        /// </summary>
        internal bool DoSetPortConnect(SafeWinUsbHandle winUsbHandle, UInt16 state, UInt16 portNum, UInt16 watchFlags)
        {
            UInt32 bytesReturned = 0;

            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SetPortConnect;
                aPacket.Value = state;
                aPacket.Index = portNum;
                aPacket.Length = 2;

                // Get a byte representation of the watchdog flags. First byte is the low byte, second byte is the high byte
                byte[] triggerWatchDataParams = new byte[aPacket.Length];
                // Little-endian split of the flags; for example 0x1234 gives 0x34 in byte 0 and
                // 0x12 in byte 1.
                triggerWatchDataParams[0] = (byte)(watchFlags & 0x00ff);
                triggerWatchDataParams[1] = (byte)((watchFlags >> 8) & 0x00ff);

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, triggerWatchDataParams, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Reads 28 bytes for the given port into a new array that replaces the caller's
        /// capabilities array, using a device-to-host vendor request.
        /// </summary>
        internal bool DoGetSourceCap(SafeWinUsbHandle winUsbHandle, UInt16 portNum, ref byte[] capabilities)
        {

            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xc0;
                aPacket.Request = (byte)QuadraMAX.Requests.GetSourceCap;
                aPacket.Value = 0;
                aPacket.Index = portNum;
                aPacket.Length = 28;
                capabilities = new byte[aPacket.Length];

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, capabilities, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Vendor command with no data stage for the given port; the boolean becomes wValue, 1 for
        /// true and 0 for false.
        /// </summary>
        internal bool DoMirrorSourceCaps(SafeWinUsbHandle winUsbHandle, UInt16 portNum, bool max)
        {
            UInt32 bytesReturned = 0;

            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.MirrorPortCaps;
                aPacket.Value = (UInt16)(max ? 1:0);
                aPacket.Index = portNum;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Same packet shape as DoSetPortConnect except that wValue is fixed at 0; the two-byte
        /// data stage carries the watch flags low byte first.
        /// </summary>
        internal bool DoSendHardReset(SafeWinUsbHandle winUsbHandle, UInt16 portNum, UInt16 watchFlags)
        {
            UInt32 bytesReturned = 0;

            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SendHardReset;
                aPacket.Value = 0;
                aPacket.Index = portNum;
                aPacket.Length = 2;

                // Get a byte representation of the watchdog flags. First byte is the low byte, second byte is the high byte
                byte[] triggerWatchDataParams = new byte[aPacket.Length];
                triggerWatchDataParams[0] = (byte)(watchFlags & 0x00ff);
                triggerWatchDataParams[1] = (byte)((watchFlags >> 8) & 0x00ff);

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, triggerWatchDataParams, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Reads a status block whose size depends on portNum, into a new array that replaces
        /// aStatus.
        /// </summary>
        internal bool DoGetStatus(SafeWinUsbHandle winUsbHandle, ref byte[] aStatus, UInt16 portNum)
        {
            UInt32 bytesReturned = 0;
           
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xc0;
                aPacket.Request = (byte)QuadraMAX.Requests.GetStatus;

                //get port status
                if (portNum == 0)
                {
                    aPacket.Value = 0;
                    aPacket.Index = 0;
                    aPacket.Length = 7;
                }
                //get connect status
                else
                {
                    aPacket.Value = 1;
                    aPacket.Index = portNum;
                    aPacket.Length = 23;
                }
                // The array is sized after the branch so its length always matches the wLength
                // just chosen.
                aStatus = new byte[aPacket.Length];
                            
                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, aStatus, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Always sends 7 bytes from powerRequest as the data stage for the given port, whatever
        /// the array length, so the caller must supply at least 7 bytes.
        /// </summary>
        internal bool DoRequestPower(SafeWinUsbHandle winUsbHandle, UInt16 portNum, byte[] powerRequest)
        {

            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.RequestPower;
                aPacket.Value = 0;
                aPacket.Index = portNum;
                aPacket.Length = 7;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, powerRequest, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Reads 4 bytes for the given port with wValue 1 into a new pdo array that replaces the
        /// caller's array.
        /// </summary>
        internal bool DoGetCurrentPDO(SafeWinUsbHandle winUsbHandle, UInt16 portNum, ref byte[] pdo)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xc0;
                aPacket.Request = (byte)QuadraMAX.Requests.GetCurrentPDO;
                aPacket.Value = 1;
                aPacket.Index = portNum;
                aPacket.Length = 4;
                pdo = new byte[aPacket.Length];

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, pdo, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Same shape as DoGetCurrentPDO, 4 bytes with wValue 1, differing only in the request
        /// code, and the result replaces the caller's rdo array.
        /// </summary>
        internal bool DoGetCurrentRDO(SafeWinUsbHandle winUsbHandle, UInt16 portNum, ref byte[] rdo)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xc0;
                aPacket.Request = (byte)QuadraMAX.Requests.GetCurrentRDO;
                aPacket.Value = 1;
                aPacket.Index = portNum;
                aPacket.Length = 4;
                rdo = new byte[aPacket.Length];

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, rdo, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends wValue 0, the port in wIndex and a two-byte little-endian data stage holding the
        /// watch flags.
        /// </summary>
        internal bool DoEnableLoad(SafeWinUsbHandle winUsbHandle, UInt16 portNum, UInt16 watchFlags)
        {
            UInt32 bytesReturned = 0;

            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.EnableLoad;
                aPacket.Value = 0;
                aPacket.Index = portNum;
                aPacket.Length = 2;

                // Get a byte representation of the watchdog flags. First byte is the low byte, second byte is the high byte
                byte[] triggerWatchDataParams = new byte[aPacket.Length];
                triggerWatchDataParams[0] = (byte)(watchFlags & 0x00ff);
                triggerWatchDataParams[1] = (byte)((watchFlags >> 8) & 0x00ff);

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, triggerWatchDataParams, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Mirrors DoEnableLoad exactly except for the request code, so both send the watch flags
        /// in the same two-byte layout.
        /// </summary>
        internal bool DoDisableLoad(SafeWinUsbHandle winUsbHandle, UInt16 portNum, UInt16 watchFlags)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.DisableLoad;
                aPacket.Value = 0;
                aPacket.Index = portNum;
                aPacket.Length = 2;

                // Get a byte representation of the watchdog flags. First byte is the low byte, second byte is the high byte
                byte[] triggerWatchDataParams = new byte[aPacket.Length];
                triggerWatchDataParams[0] = (byte)(watchFlags & 0x00ff);
                triggerWatchDataParams[1] = (byte)((watchFlags >> 8) & 0x00ff);

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, triggerWatchDataParams, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Always sends 5 bytes from loadData as the data stage for the given port, so the caller
        /// must supply at least 5 bytes.
        /// </summary>
        internal bool DoSetLoad(SafeWinUsbHandle winUsbHandle, UInt16 portNum, byte[] loadData)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SetLoad;
                aPacket.Value = 0;
                aPacket.Index = portNum;
                aPacket.Length = 5;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, loadData, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Vendor command with no data stage carrying the calibration type in wValue; the
        /// useDefault flag is folded into wIndex.
        /// </summary>
        internal bool DoCalibrate(SafeWinUsbHandle winUsbHandle, UInt16 portNum, UInt16 calibrateType, bool useDefault)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.Calibrate;
                aPacket.Value = calibrateType;
                // Setting bit 15 marks the default option; for example port 2 with useDefault
                // becomes 0x8002, and without it stays 2.
                aPacket.Index = useDefault ? (ushort)(portNum + 0x8000) : portNum;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Reads 64 bytes into a new aCalVals array that replaces the caller's array, using a
        /// device-to-host vendor request with zero wValue and wIndex.
        /// </summary>
        internal bool DoInitialize(SafeWinUsbHandle winUsbHandle, ref byte[] aCalVals)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0xc0;
                aPacket.Request = (byte)QuadraMAX.Requests.Initialize;
                aPacket.Value = 0;
                aPacket.Index = 0;
                aPacket.Length = 64;
                aCalVals = new byte[aPacket.Length];

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, aCalVals, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends the object number in wValue, the port in wIndex and always 4 bytes from
        /// sinkCapObject as the data stage.
        /// </summary>
        internal bool DoSetSinkCap(SafeWinUsbHandle winUsbHandle, UInt16 portNum, UInt16 objNum, byte[] sinkCapObject)
        {

            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SetSinkCap;
                aPacket.Value = objNum;
                aPacket.Index = portNum;
                aPacket.Length = 4;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, sinkCapObject, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends 64 bytes from calValues with the key in wValue. This is the same size DoInitialize
        /// reads, and the caller must supply at least 64 bytes.
        /// </summary>
        internal bool DoSetCalValues(SafeWinUsbHandle winUsbHandle, UInt16 key, byte[] calValues)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SetCalValues;
                aPacket.Value = key;
                aPacket.Index = 0;
                aPacket.Length = 64;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, calValues, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// The function index goes in wIndex and its parameter in wValue. A non-null array is sent
        /// as a 6-byte data stage, while null makes a setup-only packet.
        /// </summary>
        internal bool DoSendGeneralMessage(SafeWinUsbHandle winUsbHandle, UInt16 functionIndex, UInt16 functionParameter, byte[] triggerWatchDataParams)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SendGeneralMessage;
                aPacket.Value = functionParameter;
                aPacket.Index = functionIndex;
                if (triggerWatchDataParams != null)
                    aPacket.Length = 6;
                else
                    aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, triggerWatchDataParams, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Vendor command with no data stage that carries the config value in wValue and the port
        /// in wIndex.
        /// </summary>
        internal bool DoSetTypeCConfig(SafeWinUsbHandle winUsbHandle, UInt16 portNum, UInt16 config)
        {
            UInt32 bytesReturned = 0;
            try
            {
                NativeMethods.WINUSB_SETUP_PACKET aPacket;
                aPacket.RequestType = 0x40;
                aPacket.Request = (byte)QuadraMAX.Requests.SetTypeCConfig;
                aPacket.Value = config;
                aPacket.Index = portNum;
                aPacket.Length = 0;

                // Ensure no more than one control transfer occurs at a time. 
                Boolean success = false;
                lock (CTLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, aPacket, null, aPacket.Length, ref bytesReturned, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }
 
        /// <summary>
        /// Frees the WinUSB interface handle first, because closing the SafeHandle runs
        /// ReleaseHandle and WinUsb_Free, and only then closes the file handle it was created from.
        /// A null or already invalid device handle is skipped.
        /// </summary>
        internal void CloseDeviceHandle(SafeFileHandle deviceHandle, SafeWinUsbHandle winUsbHandle)
        {
            try
            {
                if (!winUsbHandle.IsInvalid)
                {
                    winUsbHandle.Close();
                }

                if (deviceHandle != null)
                {
                    if (!deviceHandle.IsInvalid)
                    {
                        deviceHandle.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Forwards to QDView.DisplayException. Being static, it can also be used by the static
        /// QueryDeviceSpeed.
        /// </summary>
        internal static void DisplayException(String Name, Exception e)
        {
            QDView.DisplayException(Name, e);
        }

        /// <summary>
        /// Reads dataStage.Length bytes into the caller's buffer with request 2 and zero wValue and
        /// wIndex. 0xC1 addresses the interface as recipient, and this method does not take CTLock.
        /// </summary>
        internal bool DoControlReadTransfer(SafeWinUsbHandle winUsbHandle, ref byte[] dataStage)
        {
            UInt32 bytesReturned = 0;
            try
            {
                //Construct SetupPacket to set the device's internal address counter.
                NativeMethods.WINUSB_SETUP_PACKET controlTransferUsbPacket;
                controlTransferUsbPacket.RequestType = 0xC1;        // device-to-host, vendor-specific, interface 0
                controlTransferUsbPacket.Request = 2;                  // EEPROM RD from function module definition
                controlTransferUsbPacket.Index = 0;
                // Convert.ToUInt16 throws OverflowException for arrays longer than 65535 bytes,
                // and a null array throws NullReferenceException; both reach the catch block,
                // which reports and rethrows them.
                controlTransferUsbPacket.Length = Convert.ToUInt16(dataStage.Length);	    // dataStage (the bytes to send during the data stage) has been initialized to correct length before calling this method
                controlTransferUsbPacket.Value = 0;

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, controlTransferUsbPacket, dataStage, Convert.ToUInt16(dataStage.Length), ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the whole dataStage array with request 1 and 0x41, meaning host-to-device, vendor
        /// type and interface recipient; the same length limits as in the read apply.
        /// </summary>
        internal bool DoControlWriteTransfer(SafeWinUsbHandle winUsbHandle, Byte[] dataStage)
        {
            UInt32 bytesReturned = 0;
            // This zero becomes wValue of the setup packet.
            UInt16 formattedAddr = Convert.ToUInt16(0);
            try
            {
                //Construct SetupPacket to set the device's internal address counter.
                NativeMethods.WINUSB_SETUP_PACKET controlTransferUsbPacket;
                controlTransferUsbPacket.RequestType = 0x41;     // host-to-device, vendor-specific, interface 0
                controlTransferUsbPacket.Request = 1;               // EEPROM WR from function module definition
                controlTransferUsbPacket.Index = 0;
                controlTransferUsbPacket.Length = Convert.ToUInt16(dataStage.Length);		// dataStage (the bytes to send during the data stage) has been initialized to correct length before calling this method
                controlTransferUsbPacket.Value = formattedAddr;

                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    success = NativeMethods.WinUsb_ControlTransfer(winUsbHandle, controlTransferUsbPacket, dataStage, Convert.ToUInt16(dataStage.Length), ref bytesReturned, IntPtr.Zero);
                }
                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Opens the device path for read and write with shared read and write access.
        /// FILE_FLAG_OVERLAPPED is set because WinUsb_Initialize expects a handle opened for
        /// overlapped I/O; the handle is returned as CreateFile gives it.
        /// </summary>
        internal SafeFileHandle GetDeviceHandle(string devicePathName)
        {
            try
            {
                SafeFileHandle deviceHandle;

                // Obtain a device handle for communications with the device.
                deviceHandle = FileIo.NativeMethods.CreateFile
                    (
                        devicePathName,
                        FileIo.NativeMethods.GENERIC_WRITE | FileIo.NativeMethods.GENERIC_READ,
                        FileIo.NativeMethods.FILE_SHARE_READ | FileIo.NativeMethods.FILE_SHARE_WRITE,
                        IntPtr.Zero,
                        FileIo.NativeMethods.OPEN_EXISTING,
                        FileIo.NativeMethods.FILE_ATTRIBUTE_NORMAL | FileIo.NativeMethods.FILE_FLAG_OVERLAPPED,
                        IntPtr.Zero
                    );

                return deviceHandle;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Creates the WinUSB handle from the file handle, reads alternate setting 0, and for each
        /// endpoint records the bulk and interrupt pipe IDs in myDeviceInfo and sets their
        /// policies, all under WinUSBDeviceLock.
        /// </summary>
        internal Boolean InitializeDevice(SafeFileHandle deviceHandle, ref SafeWinUsbHandle winUsbHandle, ref DeviceInfo myDeviceInfo, UInt32 pipeTimeout)
        {
            try
            {
                // Every field is zeroed because the struct is passed by ref, and C# requires a ref
                // argument to be definitely assigned first.
                NativeMethods.USB_INTERFACE_DESCRIPTOR ifaceDescriptor;
                ifaceDescriptor.bLength = 0;
                ifaceDescriptor.bDescriptorType = 0;
                ifaceDescriptor.bInterfaceNumber = 0;
                ifaceDescriptor.bAlternateSetting = 0;
                ifaceDescriptor.bNumEndpoints = 0;
                ifaceDescriptor.bInterfaceClass = 0;
                ifaceDescriptor.bInterfaceSubClass = 0;
                ifaceDescriptor.bInterfaceProtocol = 0;
                ifaceDescriptor.iInterface = 0;

                // These starting values are overwritten by each WinUsb_QueryPipe call; they exist
                // only so the struct is definitely assigned before being passed by ref.
                NativeMethods.WINUSB_PIPE_INFORMATION pipeInfo;
                pipeInfo.PipeType = NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeControl;
                pipeInfo.PipeId = 0;
                pipeInfo.MaximumPacketSize = 64;
                pipeInfo.Interval = 0;

                lock (WinUSBDeviceLock)
                {
                    // On success the interop layer stores the new interface handle into
                    // winUsbHandle, which is why it is a ref parameter that the caller later
                    // passes to the Do... methods.
                    Boolean success = NativeMethods.WinUsb_Initialize(deviceHandle, ref winUsbHandle);
                    if (success)
                    {
                        success = NativeMethods.WinUsb_QueryInterfaceSettings(winUsbHandle, 0, ref ifaceDescriptor);
                        if (success)
                        {
                            // Find the bulk and interrupt pipes and set their policies.
                            for (Int32 i = 0; i <= ifaceDescriptor.bNumEndpoints - 1; i++)
                            {
                                // The same pipeInfo struct is reused for each index, so each
                                // branch below sees only the pipe just queried.
                                NativeMethods.WinUsb_QueryPipe(winUsbHandle, 0, Convert.ToByte(i), ref pipeInfo);

                                // A pipe is classified by its type and bit 7 of its ID. If two
                                // pipes share a type and direction, the later index overwrites the
                                // earlier ID.
                                if (pipeInfo.PipeType == NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeBulk && UsbEndpointDirectionIn(pipeInfo.PipeId))
                                {
                                    myDeviceInfo.BulkInPipe = pipeInfo.PipeId;
                                    // Convert.ToByte(false) is 0 and picks the one-byte
                                    // SetPipePolicy overload, while the UInt32 pipeTimeout on the
                                    // next line picks the four-byte overload.
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.BulkInPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.IGNORE_SHORT_PACKETS), Convert.ToByte(false));
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.BulkInPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), pipeTimeout);
                                }
                                else if (pipeInfo.PipeType == NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeBulk && UsbEndpointDirectionOut(pipeInfo.PipeId))
                                {
                                    myDeviceInfo.BulkOutPipe = pipeInfo.PipeId;
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.BulkOutPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.IGNORE_SHORT_PACKETS), Convert.ToByte(false));
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.BulkOutPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), pipeTimeout);
                                }
                                else if (pipeInfo.PipeType == NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt && UsbEndpointDirectionIn(pipeInfo.PipeId))
                                {
                                    myDeviceInfo.InterruptInPipe = pipeInfo.PipeId;
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.InterruptInPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.IGNORE_SHORT_PACKETS), Convert.ToByte(false));
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.InterruptInPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), pipeTimeout);
                                }
                                else if (pipeInfo.PipeType == NativeMethods.USBD_PIPE_TYPE.UsbdPipeTypeInterrupt && UsbEndpointDirectionOut(pipeInfo.PipeId))
                                {
                                    myDeviceInfo.InterruptOutPipe = pipeInfo.PipeId;
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.InterruptOutPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.IGNORE_SHORT_PACKETS), Convert.ToByte(false));
                                    SetPipePolicy(winUsbHandle, myDeviceInfo.InterruptOutPipe, Convert.ToUInt32(NativeMethods.POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), pipeTimeout);
                                }
                            }
                        }
                    }
                    // The result reflects only WinUsb_Initialize and
                    // WinUsb_QueryInterfaceSettings; the results of the pipe queries and policy
                    // calls do not change it.
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        internal Boolean IsWindowsXpOrLater()
        {
            try
            {
                // Compares the OS version with 5.1; Version compares major then minor, so 6.1
                // returns true and 5.0 returns false.
                OperatingSystem osInfo = Environment.OSVersion;
                Version versionXP = new Version(5, 1);

                if (osInfo.Version >= versionXP)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Asks WinUSB for the one-byte device speed and, only on success, stores it in
        /// myDevInfo.DeviceSpeed; on failure the DeviceInfo is left unchanged.
        /// </summary>
        internal static Boolean QueryDeviceSpeed(SafeWinUsbHandle winUsbHandle, ref DeviceInfo myDevInfo)
        {
            // Starts as 1 because the call treats it as the buffer size on input and overwrites it
            // with the byte count returned.
            UInt32 bytesReturned = 1;
            Byte[] deviceSpeed = new Byte[1];

            try
            {
                Boolean success = false;
                if (!winUsbHandle.IsInvalid)
                {
                    // Passing deviceSpeed[0] by ref hands the native call the address of the
                    // array's single byte as its output buffer.
                    success = NativeMethods.WinUsb_QueryDeviceInformation(winUsbHandle, NativeMethods.DEVICE_SPEED, ref bytesReturned, ref deviceSpeed[0]);
                }
                if (success == true)
                {
                    // Store the device speed in the DeviceInfo class.

                    myDevInfo.DeviceSpeed = Convert.ToUInt32(deviceSpeed[0]);
                }

                return success;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        // Retrieves data received via bulk transfer.
        // Sets success to True on success and to False on failure.

        internal void ReceiveDataViaBulkTransfer(SafeWinUsbHandle winUsbHandle, DeviceInfo myDeviceInfo, UInt32 bytesToRead, ref Byte[] dataBuffer, ref UInt32 bytesRead, ref Boolean success)
        {
            try
            {
                // success is cleared before the lock, so an invalid handle or a failed read both
                // leave it false for the caller.
                success = false;
                lock (WinUSBDeviceLock)
                {                
                    if (!winUsbHandle.IsInvalid)
                    {
                        // Reads up to bytesToRead bytes from the bulk IN pipe found by
                        // InitializeDevice; dataBuffer must hold at least that many bytes, and
                        // bytesRead receives the count actually read.
                        success = NativeMethods.WinUsb_ReadPipe(winUsbHandle, myDeviceInfo.BulkInPipe, dataBuffer, bytesToRead, ref bytesRead, IntPtr.Zero);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        // Retrieves data received over an interrupt transfer.

        internal Boolean ReceiveDataViaInterruptTransfer(SafeWinUsbHandle winUsbHandle, DeviceInfo myDeviceInfo, UInt32 bytesToRead, ref Byte[] dataBuffer, ref UInt32 bytesRead)
        {
            try
            {
                Boolean success = false;
                lock (WinUSBDeviceLock)
                {               
                    if (!winUsbHandle.IsInvalid)
                    {
                        // Same as the bulk read but targets the interrupt IN pipe, and returns the
                        // result directly instead of through a ref flag.
                        success = NativeMethods.WinUsb_ReadPipe(winUsbHandle, myDeviceInfo.InterruptInPipe, dataBuffer, bytesToRead, ref bytesRead, IntPtr.Zero);
                    }
                    return success;
                }     
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        // Sends data via bulk transfer.

        internal void SendDataViaBulkTransfer(SafeWinUsbHandle winUsbHandle, DeviceInfo myDeviceInfo, UInt32 bytesToWrite, Byte[] dataBuffer, ref UInt32 bytesWritten, ref Boolean success)
        {
            try
            {
                Object syncLock = new Object();
                lock (syncLock)
                {
                    // Cleared first, so an invalid handle reports failure through the ref flag
                    // without attempting the write.
                    success = false;
                    if (!winUsbHandle.IsInvalid)
                    {
                        // Writes bytesToWrite bytes from dataBuffer to the bulk OUT pipe recorded
                        // by InitializeDevice, and bytesWritten receives the count actually sent.
                        success = NativeMethods.WinUsb_WritePipe(winUsbHandle, myDeviceInfo.BulkOutPipe, dataBuffer, bytesToWrite, ref bytesWritten, IntPtr.Zero);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        //Sends data via interrupt transfer.
        internal Boolean SendDataViaInterruptTransfer(SafeWinUsbHandle winUsbHandle, DeviceInfo myDeviceInfo,
           UInt32 bytesToWrite, Byte[] dataBuffer, ref UInt32 bytesWritten)
        {
            try
            {
                Boolean success = false;

                Object syncLock = new Object();
                lock (syncLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        // Writes to the interrupt OUT pipe recorded by InitializeDevice and
                        // returns the native result; an invalid handle returns false.
                        success = NativeMethods.WinUsb_WritePipe(winUsbHandle, myDeviceInfo.InterruptOutPipe, dataBuffer, bytesToWrite, ref bytesWritten, IntPtr.Zero);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        //private methods

        //1 Byte policy setting.
        private Boolean SetPipePolicy(SafeWinUsbHandle winUsbHandle, Byte pipeId, UInt32 policyType, byte value)
        {
            try
            {
                Boolean success = false;
                lock (WinUSBDeviceLock)
                {                
                    if (!winUsbHandle.IsInvalid)
                    {
                        // Set the policy value for the pipe.
                        success = NativeMethods.WinUsb_SetPipePolicy(winUsbHandle, pipeId, policyType, 1, ref value);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        //4 Byte policy setting.
        private Boolean SetPipePolicy(SafeWinUsbHandle winUsbHandle, Byte pipeId, UInt32 policyType, UInt32 value)
        {
            try
            {
                Boolean success = false;
                lock (WinUSBDeviceLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        // Set the policy value for the pipe.
                        success = NativeMethods.WinUsb_SetPipePolicy1(winUsbHandle, pipeId, policyType, 4, ref value);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Requests a descriptor of the given type, always at index 0 with the constant language
        /// ID, holding WinUSBDeviceLock around the native call.
        /// </summary>
        private Boolean GetDescriptor(SafeWinUsbHandle winUsbHandle, Byte descriptorType, ref Byte[] buffer, UInt32 bufferLength, ref UInt32 lengthTransferred)
        {
            try
            {
                Boolean success = false;
                lock (WinUSBDeviceLock)
                {
                    if (!winUsbHandle.IsInvalid)
                    {
                        success = NativeMethods.WinUSB_GetDescriptor(winUsbHandle, descriptorType, NativeMethods.USB_DESCRIPTOR_INDEX_0, NativeMethods.LANGUAGE_ID_EN, ref buffer, bufferLength, ref lengthTransferred);
                    }
                    return success;
                }
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true when bit 7 is set; for example 0x81 &amp; 0x80 equals the mask, so 0x81
        /// counts as IN.
        /// </summary>
        private Boolean UsbEndpointDirectionIn(Int32 endpointAddress)
        {
            try
            {
                Boolean result = false;

                if ((endpointAddress & NativeMethods.USB_ENDPOINT_DIRECTION_MASK) == NativeMethods.USB_ENDPOINT_DIRECTION_MASK)
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true when bit 7 is clear; for example 0x02 &amp; 0x80 is 0, so exactly one of
        /// the two direction tests is true for any address.
        /// </summary>
        private Boolean UsbEndpointDirectionOut(Int32 addr)
        {
            try
            {
                Boolean result = false;

                if ((addr & NativeMethods.USB_ENDPOINT_DIRECTION_MASK) == 0)
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                DisplayException(ModuleName, ex);
                throw;
            }
        }
    }
}
