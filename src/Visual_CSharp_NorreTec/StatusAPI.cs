/*
 * Wraps the native status and control functions of a printer library, exported from a DLL, behind
 * one managed class. DllLoad holds the raw P/Invoke declarations. StatusAPI keeps a process-wide
 * session id obtained by OpenMonPrinter and passes it into each later native call, casting the
 * Int32 result to ErrorCode. Most public methods return that code, record failures in LastError,
 * and map any managed exception (such as a missing DLL or entry point) to ERR_ABORT. Before
 * OpenMonPrinter succeeds, or after CloseMonPrinter succeeds, the session id is 0. Raw status
 * words are filtered into the ASB flag set either on demand through Status or, after
 * SetStatusBack, pushed from native code through the StatusCallback event.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;  // DllImport
using System.Threading;

namespace NorreTec
{
    /// <summary>
    /// Holds the native library file name that every DllImport in DllLoad refers to. The runtime
    /// resolves the library on the first call to any of these imports, so a missing file shows up
    /// as an exception at that call, which the StatusAPI wrappers turn into ERR_ABORT.
    /// </summary>
    class DevInfo
    {
        public const string DllFileName = "SiiRpd1Api.dll";
    };

    class DllLoad
    {
        /// <summary>
        /// The W entry points use CharSet.Unicode, so the managed string is marshalled as a UTF-16
        /// pointer. The wrapper treats a negative result as an ErrorCode and any other result as a
        /// session id.
        /// </summary>
        [DllImport(DevInfo.DllFileName, CharSet = CharSet.Unicode, EntryPoint = "RpOpenMonPrinterW")]
        public static extern Int32 RpOpenMonPrinterW(int type, string printerName);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpCloseMonPrinter")]
        public static extern Int32 RpCloseMonPrinter(Int32 sessionId);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpLockPrinter")]
        public static extern Int32 RpLockPrinter(Int32 sessionId, UInt32 timeout);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpUnlockPrinter")]
        public static extern Int32 RpUnlockPrinter(Int32 sessionId);
        /// <summary>
        /// cmd and data are raw pointers to pinned managed buffers or IntPtr.Zero. readLength goes
        /// in as the capacity of data, and the value it holds afterwards is used to resize the read
        /// array. bool marshals as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpDirectIOEx")]
        public static extern Int32 RpDirectIOEx(Int32 sessionId, UInt32 writeLength, IntPtr cmd,
            ref UInt32 readLength, IntPtr data, UInt32 timeout, bool readFlag, byte option); 
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpResetPrinter")]
        public static extern Int32 RpResetPrinter(Int32 sessionId);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpGetStatus")]
        public static extern Int32 RpGetStatus(Int32 sessionId, ref UInt32 status);
        /// <summary>
        /// The delegate is marshalled to a function pointer. StatusAPI keeps it in a static field
        /// so the garbage collector does not reclaim it while native code can still call it.
        /// </summary>
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpSetStatusBackFunction")]
        public static extern Int32 RpSetStatusBackFunction(Int32 sessionId, FncCbStatus callbackStatus); 
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpCancelStatusBack")]
        public static extern Int32 RpCancelStatusBack(Int32 sessionId);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpPowerOff")]
        public static extern Int32 RpPowerOff(Int32 sessionId);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpGetCounter")]
        public static extern Int32 RpGetCounter(Int32 sessionId, UInt16 index, ref Int32 data);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpResetCounter")]
        public static extern Int32 RpResetCounter(Int32 sessionId, UInt16 index);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpGetType")]
        public static extern Int32 RpGetType(Int32 sessionId,
            ref byte typeId, ref byte font, ref byte exrom, ref byte special);
        /// <summary>
        /// readLength is a byte, so the capacity offered and the count returned can never exceed
        /// 255.
        /// </summary>
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpGetPrnCapability")]
        public static extern Int32 RpGetPrnCapability(Int32 sessionId, byte id, ref byte readLength, IntPtr data);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpOpenDrawer")]
        public static extern Int32 RpOpenDrawer(Int32 sessionId, byte drawer, byte pulse);
        [DllImport(DevInfo.DllFileName, CharSet = CharSet.Unicode, EntryPoint = "RpSendDataFileW")]
        public static extern Int32 RpSendDataFileW(Int32 sessionId, string fileName);
        [DllImport(DevInfo.DllFileName, CharSet = CharSet.Unicode, EntryPoint = "RpDirectSendReadW")]
        public static extern Int32 RpDirectSendReadW(Int32 sessionId, string cmdName, string readType,
            ref UInt32 readLength, IntPtr data, UInt32 timeout, bool readFlag);
        /// <summary>
        /// devmode is handed through unchanged, and size is passed by reference in both the get and
        /// the set form.
        /// </summary>
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpGetProperty")]
        public static extern Int32 RpGetProperty(Int32 sessionId,  IntPtr devmode, byte id, IntPtr data, ref UInt32 size);
        [DllImport(DevInfo.DllFileName, EntryPoint = "RpSetProperty")]
        public static extern Int32 RpSetProperty(Int32 sessionId, IntPtr devmode, byte id, IntPtr data, ref UInt32 size);
    };


    /// <summary>
    /// These are bit flags of the status word. SetReturnStatus copies only these named bits from
    /// the raw native value.
    /// </summary>
    [Flags]
    public enum ASB : uint
    {
        ASB_VP_ERR =                0x00000001,
        /// <summary>
        /// This shares the value 0x2 with ASB_HARDWARE_ERR below, so a status with that bit set
        /// matches both names, and HasFlag on either one returns true.
        /// </summary>
        ASB_HEAD_ERR =              0x00000002,
        /** Hardware error. */
        ASB_HARDWARE_ERR =          0x00000002,
        ASB_HEAD_TEMPERATUR_ERR =   0x00000004,
        ASB_AUTOCUTTER_ERR =        0x00000008,
        ASB_RECEIPT_END =           0x00000010,
        ASB_COVER_OPEN =            0x00000080,
        ASB_PAPER_FEED =            0x00000100,
        ASB_NOW_PRINTING =          0x00000400,
        ASB_RETURN_WAITING =        0x00000800,
        ASB_DRAWER_KICK =           0x00008000,
        ASB_FLASH_MEMORY_REWRITING = 0x00010000,
        ASB_PERIPHERAL_EQUIPMENT =  0x00020000,
        ASB_AUTORECOVER_ERR =       0x20000000,
        ASB_UNRECOVER_ERR =         0x40000000,
        /** When attempts to communicate with an error return. */
        ASB_NO_RESPONSE =           0x80000000

    };

    /// <summary>
    /// Error code
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Native results are cast straight to this enum. Values that are not listed still cast and
        /// simply print as numbers. SUCCESS is 0, and every failure listed here is negative.
        /// </summary>
        ERR_NOT_READY =               -1110,  /* Printer not ready */
        ERR_UNKNOWN_FEATURE =         -1100,  /* Printer feature unknown */
        ERR_BAD_ENVIRONMENT =         -1090,
        ERR_INVALID_PRINTER_STATE =   -1080,
        ERR_UNKNOWN_PORT =            -1070,  /* error with port */
        ERR_PRINTER_HAS_JOBS_QUEUED = -1060,  /* Printer has jobs quedued */
        ERR_CANCELLED =               -1050,  /* Canceled the job */
        ERR_WRITE_FAULT =             -1040,  /* There is a write failure */
        ERR_READ_FAULT =              -1030,  /* There is a read failure */
        ERR_INVALID_DATA =            -1020,  /* Data is invalid */
        ERR_UNLOCKED =                -1010,  /* Lock has been initialized */
        ERR_LOCKED =                  -1000,  /* Already locked */
        ERR_NOT_EXEC =                 -470,  /* Cannot execute the function */
        ERR_LINE_OVERFLOW =            -460,  /* The number of sub-scanning lines result in overflow */
        ERR_SCAN =                     -450,	/* Scanner error (including processing errors) */
        ERR_MICR =                     -440,	/* Micr error (including processing errors) */
        ERR_ABORT =                    -430,	/* Printer driver cannot start */
        ERR_THREAD =                   -420, 	/* Thread was unable to start */
        ERR_RESET =                    -400,	/* Canceled because power was reset */
        ERR_SPL_PAUSED =               -370,	/* SPL file is paused */
        ERR_SPL_NOT_EXIST =            -350,	/* Unable to find SPL file */
        /// <summary>
        /// ERR_SS_NOT_EXIST and ERR_PH_NOT_EXIST are both -340, so a returned -340 compares equal
        /// to either name.
        /// </summary>
        ERR_SS_NOT_EXIST =             -340,	/* Unable to find SS file */
        ERR_PH_NOT_EXIST =             -340,	/* Unable to find PH file */
        ERR_EXEC_SCAN =                -330, 	/* Cannot execute scan */
        ERR_EXEC_MICR =                -320,	/* Cannot execute micr */
        ERR_EXEC_FUNCTION =            -310,	/* Printer driver doesn't support */
        ERR_PAPERINSERT_TIMEOUT =      -300,	/* Document input timeout */
        ERR_IMAGE_FILEREAD =           -290,	/* Image file read error */
        ERR_WORKAREA_FAILED =          -280,	/* Working area error */
        ERR_WORKAREA_UNKNOWNFORMAT =   -270,	/* Working area unknown format */
        ERR_WORKAREA_NO_MEMORY =       -260,	/* Working area unable to secure memory */
        ERR_IMAGE_FAILED =             -250,
        ERR_IMAGE_UNKNOWNFORMAT =      -240,
        ERR_IMAGE_FILEOPEN =           -230,
        ERR_NOT_FOUND =                -220, 	/* Unable to find starting string */
        ERR_EXIST =                    -210,	/* Status file is already set */
        ERR_CROPAREAID =               -200,	/* Clip ID not found */
        ERR_ENTRY_OVER =               -190,
        ERR_NO_IMAGE =                 -180,	/* No image to print */
        ERR_DISK_FULL =                -170,	/* Disk is full */
        ERR_ENABLE =                   -160,	/* Cannot execute another function at the same time */
        ERR_REGISTRY =                 -150,	/* Cannot obtain printer information from registry */
        ERR_BUFFER_OVER_FLOW =         -140,	/* Barcode buffers have overflowed */
        ERR_WITHOUT_CB =               -130,
        ERR_NOT_SII =                  -120,	/* Printer of another manufacturer */
        ERR_OFFLINE =                  -110,	/* Printer offline */
        ERR_NOT_SUPPORT =              -100,	/* Printer not supported */
        ERR_PARAM =                     -90,	/* Incorrect function parameter */
        ERR_ACCESS =                    -80,	/* Unable to read printer status */
        ERR_TIMEOUT =                   -70,	/* Timeout */
        ERR_HANDLE =                    -60,	/* Function arguement handle is not specified or not driver handle */
        ERR_NO_MEMORY =                 -50,	/* Lack of memory */
        ERR_NO_TARGET =                 -40,	/* Cannot find specified printer */
        ERR_NO_PRINTER =                -30,	/* Cannot find printer */
        ERR_OPENED =                    -20,	/* Already specified printer */
        ERR_TYPE =                      -10,	/* Incorrect printer type (spooler, file output) */
        SUCCESS     =                    0,	/* Success */
    };

    /// <summary>
    /// Open printer type.
    /// </summary>
    public enum OpenType
    {
        /// <summary>
        /// For RP330
        /// </summary>
        TYPE_PRINTER = 2,

    };

    /// <summary>
    /// The iteration value for the cash drawer opening pulse
    /// </summary>
    public enum Pulse
    {
        /// <summary>
        /// OpenDrawer sends the numeric value as a byte, so SII_RP_PULSE_300, for example, goes out
        /// as 3.
        /// </summary>
        SII_RP_PULSE_100 = 1,
        SII_RP_PULSE_200 = 2,
        SII_RP_PULSE_300 = 3,
        SII_RP_PULSE_400 = 4,
        SII_RP_PULSE_500 = 5,
        SII_RP_PULSE_600 = 6,
        SII_RP_PULSE_700 = 7,
        SII_RP_PULSE_800 = 8,
    };

    /// <summary>
    /// cash drawer
    /// </summary>
    public enum Drawer
    {
        /// <summary>
        /// OpenDrawer casts these to byte. Only the values 1 and 2 are named.
        /// </summary>
        SII_RP_DRAWER_1 = 1,
        SII_RP_DRAWER_2 = 2,
    };
    /// <summary>
    /// These are counter numbers passed to RpGetCounter and RpResetCounter. GetCounter can add 128
    /// to them, so PAPER_CUT 50 becomes 178.
    /// </summary>
    public enum CounterIndex
    {
        ROLL_FEED_LINES = 20,
        ROLL_HEAD_CHARGE = 21,
        PAPER_CUT = 50,
        OPERATION_TIME = 70,
    };
    /// <summary>
    /// Native code calls this signature with the raw status word. The int returned goes back to
    /// native code, and CBFuncProc always returns 0.
    /// </summary>
    public delegate int FncCbStatus(UInt32 status);

    /// <summary>
    /// Every native call here uses the shared sessionId, so OpenMonPrinter must succeed first.
    /// Failures are reported both as the return value and through LastError.
    /// </summary>
    public class StatusAPI
    {
        /// <summary>
        /// This field is static, so one session is shared by all StatusAPI instances in the
        /// process. A second instance sees the first one's session, and OpenMonPrinter on it
        /// returns ERR_OPENED. Zero means no session.
        /// </summary>
        private static int sessionId = 0;
        /// <summary>
        /// This lock object belongs to the instance, and only OpenMonPrinter takes it. It therefore
        /// serializes opens made through the same instance, and the other methods run without it.
        /// </summary>
        private object syncObject = new object();
        /// <summary>
        /// This is set only when a call fails and is never reset by a later success. LastError
        /// therefore reports the most recent failure, not the result of the latest call.
        /// </summary>
        private ErrorCode lastError;
        /// <summary>
        /// This static reference to the delegate handed to native code keeps the delegate reachable
        /// until CancelStatusBack clears it. The delegate is bound to one instance's CBFuncProc, so
        /// only the instance that last called SetStatusBack raises events.
        /// </summary>
        private static FncCbStatus callback;

        public delegate void StatusCallbackHandler(ASB status);
        /// <summary>
        /// A handler must be attached before SetStatusBack, which otherwise returns ERR_PARAM.
        /// Handlers receive the status already filtered to the ASB bits.
        /// </summary>
        public event StatusCallbackHandler StatusCallback;

        public bool IsValid
        {
            get
            {
                // This is true from a successful OpenMonPrinter until CloseMonPrinter succeeds,
                // for whichever instance performed them.
                if (sessionId == 0) { return false; }
                return true;
            }
        }

        public ErrorCode LastError { get { return lastError; } }

        /// <summary>
        /// Each access reads the status word from native code again; nothing is cached.
        /// </summary>
        public ASB Status
        {
            get
            {
                // status starts at 0. If the native call throws, 0 is converted and an empty ASB
                // is returned, so check LastError to tell a failure apart from a status with no
                // flags.
                UInt32 status = 0;
                ErrorCode errval;
                try
                {
                    errval = (ErrorCode)DllLoad.RpGetStatus(sessionId, ref status);
                    if (errval != ErrorCode.SUCCESS)
                    {
                        lastError = errval;
                    }
                }
                catch
                {
                    lastError = ErrorCode.ERR_ABORT;
                }
                // The word goes through SetReturnStatus whether or not the native call succeeded.
                return (SetReturnStatus(status));
            }
        }

        public ErrorCode OpenMonPrinter(OpenType type, string name)
        {
            //generate mutual exclusion
            Monitor.Enter(syncObject);

            ErrorCode errval;

            // Monitor.Exit sits in the finally block, so the lock is released on the early returns
            // inside the try as well as on exceptions.
            try
            {
                // A session is already held, possibly by another instance, since sessionId is
                // static. In that case no native call is made.
                if (sessionId != 0)
                {
                    lastError = ErrorCode.ERR_OPENED;
                    errval = lastError;
                    return errval;
                }

                errval = (ErrorCode)DllLoad.RpOpenMonPrinterW((int)type, name);

                // The native function returns either a negative ErrorCode or a session id. For
                // example, -30 comes back as ERR_NO_PRINTER and sessionId stays 0, while 5 is
                // stored as the session id and the method returns SUCCESS.
                if ((int)errval < 0)
                {
                    lastError = errval;
                    return errval;
                }
                sessionId = (Int32)errval;

                errval = ErrorCode.SUCCESS;
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }
            finally
            {
                Monitor.Exit(syncObject);
            }

            return errval;
        }

        /// <summary>
        /// This method takes no lock and passes whatever session id is current.
        /// </summary>
        public ErrorCode CloseMonPrinter()
        {
            ErrorCode errval;
            try
            {
                errval = (ErrorCode)DllLoad.RpCloseMonPrinter(sessionId);
                // sessionId is reset only on SUCCESS. After a failed close the old id stays, and
                // later calls keep using it.
                if (errval == ErrorCode.SUCCESS)
                {
                    sessionId = 0;
                    return errval;
                }

                lastError = errval;
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }
            return errval;
        }

        /// <summary>
        /// timeout is cast from int to UInt32. In the default unchecked context, a negative value
        /// such as -1 reaches native code as 0xFFFFFFFF.
        /// </summary>
        public ErrorCode LockPrinter(int timeout)
        {
            ErrorCode errval;
            try
            {
                errval = (ErrorCode)DllLoad.RpLockPrinter(sessionId, (UInt32)timeout);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        public ErrorCode UnlockPrinter()
        {
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpUnlockPrinter(sessionId);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// The caller allocates data, and its length is the read capacity. On success,
        /// ComDirectIOEx replaces data with an array trimmed to the reported length. cmd is sent as
        /// given, and an empty cmd is sent as a null pointer.
        /// </summary>
        public ErrorCode DirectIOEx(byte[] cmd, ref byte[] data, int timeout, bool readFlag, byte option)
        {

            ErrorCode errval;

            try
            {
                errval = ComDirectIOEx(cmd, ref data, timeout, readFlag, option);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// This text variant reads into a fixed 4096-byte buffer with readFlag true and returns the
        /// reply decoded as ASCII. data stays "" on failure.
        /// </summary>
        public ErrorCode DirectIOEx(byte[] cmd, out string data, int timeout, byte option)
        {
            data = "";
            ErrorCode errval;

            try
            {
                int i = 0;
                UInt32 len = 4096;
                byte[] dataBytes = new byte[len];
                errval = ComDirectIOEx(cmd, ref dataBytes, timeout, true, option);
                // ComDirectIOEx has already resized the array to the reported length, so this is
                // the number of bytes received, for example 12 for a 12-byte reply.
                len = (UInt32)dataBytes.Length;
                if (errval == ErrorCode.SUCCESS)
                {
                    byte[] tempBytes = new byte[len];
                    while (len > 0)
                    {
                        // Each 0x02 byte is rewritten to 0x5F, which ASCII decodes as an
                        // underscore. All other bytes are copied unchanged, giving one character
                        // per byte.
                        if (dataBytes[i] == 0x02)
                        {
                            dataBytes[i] = 0x5F;
                        }
                        tempBytes[i] = dataBytes[i];
                        i++;
                        len--;
                    }
                    // Encoding.ASCII turns any byte above 0x7F into '?'.
                    data = System.Text.Encoding.ASCII.GetString(tempBytes);
                }
                else
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// This is the write-only variant. The empty read array makes ComDirectIOEx pass
        /// IntPtr.Zero with length 0 for the read side, while readFlag is still sent as true.
        /// </summary>
        public ErrorCode DirectIOEx(byte[] cmd, int timeout)
        {
            ErrorCode errval;

            try
            {
                byte[] data = new byte[0];
                errval = ComDirectIOEx(cmd, ref data, timeout, true, 0);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// The session id is left unchanged here, so the session stays usable from the managed side
        /// after the call.
        /// </summary>
        public ErrorCode ResetPrinter()
        {
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpResetPrinter(sessionId);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// The native call registers CBFuncProc, which then turns raw status words into
        /// StatusCallback events for this instance.
        /// </summary>
        public ErrorCode SetStatusBack()
        {
            ErrorCode errval;

            if(StatusCallback != null)
            {
                // The delegate is stored in the static field before it is handed to native code,
                // so it stays reachable after this method returns.
                callback = CBFuncProc;
                if (callback == null)
                {
                    errval = ErrorCode.ERR_ABORT;
                    lastError = errval;
                    return errval;
                }

                try
                {
                    // A non-success code is returned to the caller, but callback stays set.
                    errval = (ErrorCode)DllLoad.RpSetStatusBackFunction(sessionId, callback);
                    if (errval != ErrorCode.SUCCESS)
                    {
                        lastError = errval;
                    }
                }
                catch
                {
                    errval = ErrorCode.ERR_ABORT;
                    lastError = errval;
                    return errval;
                }
            }
            else
            {
                // With no handler attached, this returns ERR_PARAM without calling native code and
                // without changing lastError.
                errval = ErrorCode.ERR_PARAM;
            }

            return errval;
        }

        /// <summary>
        /// This undoes SetStatusBack for the current session.
        /// </summary>
        public ErrorCode CancelStatusBack()
        {
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpCancelStatusBack(sessionId);
                if (errval == ErrorCode.SUCCESS)
                {
                    // The reference is dropped only after native code reports success, so a failed
                    // cancel keeps the delegate reachable.
                    if (callback != null)
                    {
                        callback = null;
                    }
                    return errval;
                }

                lastError = errval;

            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// The session id is not cleared here, so CloseMonPrinter still decides when IsValid turns
        /// false.
        /// </summary>
        public ErrorCode PowerOff()
        {
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpPowerOff(sessionId);

                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// data is set to 0 first so it has a value on failure. The native call overwrites it
        /// through ref.
        /// </summary>
        public ErrorCode GetCounter(CounterIndex index, bool type, out int data)
        {
            data = 0;
            ErrorCode errval;

            try
            {
                UInt16 counterIndex = (ushort)index;
                // When type is true, 128 is added to the index, so ROLL_FEED_LINES 20 becomes 148.
                // When it is false, 20 is sent. The sum always fits in UInt16.
                if (type == true)
                {
                    counterIndex += 128;
                }
                errval = (ErrorCode)DllLoad.RpGetCounter(sessionId, counterIndex, ref data);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// This is the raw index form. The byte is sent as is, with no +128 adjustment, so any
        /// number from 0 to 255 can be given directly.
        /// </summary>
        public ErrorCode GetCounter(byte index, out int data)
        {
            data = 0;
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpGetCounter(sessionId, index, ref data);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// Unlike GetCounter, there is no 128 offset here; the enum value is sent unchanged.
        /// </summary>
        public ErrorCode ResetCounter(CounterIndex index)
        {
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpResetCounter(sessionId, (UInt16)index);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        public ErrorCode ResetCounter(byte index)
        {
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpResetCounter(sessionId, index);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// All four outputs are zeroed first and filled through ref by the native call, so they
        /// read 0 unless native code wrote them.
        /// </summary>
        public ErrorCode GetType(out byte typeId, out byte font, out byte exrom, out byte special)
        {
            typeId = 0;
            font = 0;
            exrom = 0;
            special = 0;

            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpGetType(sessionId, ref typeId, ref font, ref exrom, ref special);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        public ErrorCode GetPrnCapability(byte id, out byte[] data)
        {
            data = new byte[0];

            ErrorCode errval;

            // len starts at byte.MaxValue (255) and serves as both the buffer size and the
            // capacity passed in. Whatever value len holds after the call is taken as the byte
            // count.
            byte len = byte.MaxValue;
            byte[] dataBytes = new byte[len];
            // Pinning stops the garbage collector from moving dataBytes while native code holds
            // its address. The handle is freed in finally on every path through the try.
            GCHandle pinnedData = GCHandle.Alloc(dataBytes, GCHandleType.Pinned);

            try
            {
                errval = (ErrorCode)DllLoad.RpGetPrnCapability(sessionId, id, ref len, pinnedData.AddrOfPinnedObject());
                if (errval == ErrorCode.SUCCESS)
                {
                    data = new byte[len];
                    // This copies the first len bytes, so a len of 10 gives a 10-byte array and a
                    // len of 0 gives an empty one. Counting len down leaves it at 0 afterwards.
                    for(int i=0; len > 0; i++, len--)
                    {
                        data[i] = dataBytes[i];
                    }
                }
                else
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }
            finally
            {
                pinnedData.Free();
            }

            return errval;
        }

        /// <summary>
        /// This is the same exchange as the byte[] overload, decoded with ASCII. Unlike DirectIOEx,
        /// no 0x02 bytes are rewritten here.
        /// </summary>
        public ErrorCode GetPrnCapability(byte id, out string data)
        {
            data = "";
            ErrorCode errval;
            byte len = byte.MaxValue;
            byte[] dataBytes = new byte[len];
            GCHandle pinnedData = GCHandle.Alloc(dataBytes, GCHandleType.Pinned);
            try
            {
                errval = (ErrorCode)DllLoad.RpGetPrnCapability(sessionId, id, ref len, pinnedData.AddrOfPinnedObject());
                if (errval == ErrorCode.SUCCESS)
                {
                    byte[] tempBytes = new byte[len];
                    for(int i=0; len > 0; i++, len--)
                    {
                        tempBytes[i] = dataBytes[i];
                    }
                    data = System.Text.Encoding.ASCII.GetString(tempBytes);
                }
                else
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }
            finally
            {
                pinnedData.Free();
            }

            return errval;
        }

        /// <summary>
        /// Both enums are cast to byte, so only the numeric values reach native code, and an
        /// unnamed enum value passes through as its number.
        /// </summary>
        public ErrorCode OpenDrawer(Drawer drawer, Pulse pulse)
        {
            ErrorCode errval;

            try
            {
                errval = (ErrorCode)DllLoad.RpOpenDrawer(sessionId, (byte)drawer, (byte)pulse);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// fileName is marshalled as UTF-16 and is neither opened nor checked on the managed side.
        /// </summary>
        public ErrorCode SendDataFile(string fileName)
        {
            ErrorCode errval;
            try
            {
                errval = (ErrorCode)DllLoad.RpSendDataFileW(sessionId, fileName);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// data follows the same rules as in DirectIOEx: its length is the capacity, and on success
        /// it is replaced by an array trimmed to the reported length.
        /// </summary>
        public ErrorCode DirectSendRead(string cmdName, string readType, ref byte[] data, int timeout, bool readFlag)
        {
            ErrorCode errval;
            try
            {
                errval = ComDirectSendRead(cmdName, readType, ref data, timeout, readFlag);
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// This works like the DirectIOEx text overload but takes a named command. It uses a
        /// 4096-byte buffer, and an empty reply explicitly yields "".
        /// </summary>
        public ErrorCode DirectSendRead(string cmdName, string readType, out string data, int timeout)
        {
            data = "";
            ErrorCode errval;
            try
            {
                int i = 0;
                UInt32 len = 4096;
                byte[] dataBytes = new byte[len];
                errval = ComDirectSendRead(cmdName, readType, ref dataBytes, timeout, true);
                len = (UInt32)dataBytes.Length;
                if (errval == ErrorCode.SUCCESS)
                {
                    if (len != 0)
                    {
                        byte[] tempBytes = new byte[len];
                        // Each 0x02 byte becomes 0x5F before the ASCII decode, and all other bytes
                        // are copied one to one.
                        while (len > 0)
                        {
                            if (dataBytes[i] == 0x02)
                            {
                                dataBytes[i] = 0x5F;
                            }
                            tempBytes[i] = dataBytes[i];
                            i++;
                            len--;
                        }
                        data = System.Text.Encoding.ASCII.GetString(tempBytes);
                    }
                    else
                    {
                        data = "";
                    }
                }
                else
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }

        /// <summary>
        /// The empty array makes ComDirectSendRead pass IntPtr.Zero with a read length of 0, while
        /// readFlag is still true.
        /// </summary>
        public ErrorCode DirectSendRead(string cmdName, string readType, int timeout)
        {
            ErrorCode errval;
            try
            {
                byte[] data = new byte[0];
                errval = ComDirectSendRead(cmdName, readType, ref data, timeout, true);

                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }

            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }

            return errval;
        }


        /// <summary>
        /// data is pinned for the call, and an empty array is sent as IntPtr.Zero. size is passed
        /// by reference, so whatever native code leaves in it reaches the caller. The handle is
        /// freed in finally.
        /// </summary>
        public ErrorCode GetProperty(IntPtr devmode, byte id, byte[] data, ref UInt32 size)
        {
            ErrorCode errval;
            GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);

            try
            {
                if (data.Length != 0)
                {
                    errval = (ErrorCode)DllLoad.RpGetProperty(sessionId, devmode, id, pinnedData.AddrOfPinnedObject(), ref size);
                }
                else
                {
                    errval = (ErrorCode)DllLoad.RpGetProperty(sessionId, devmode, id, IntPtr.Zero, ref size);
                }
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }
            finally
            {
                pinnedData.Free();
            }

            return errval;
        }

        /// <summary>
        /// size is taken by value here, so any change native code makes to it through the ref
        /// parameter is not returned to the caller. An empty data array is sent as IntPtr.Zero.
        /// </summary>
        public ErrorCode SetProperty(IntPtr devmode, byte id, byte[] data, UInt32 size)
        {
            ErrorCode errval;
            GCHandle pinnedData = GCHandle.Alloc(data, GCHandleType.Pinned);

            try
            {
                if (data.Length != 0)
                {
                    errval = (ErrorCode)DllLoad.RpSetProperty(sessionId, devmode, id, pinnedData.AddrOfPinnedObject(), ref size);
                }
                else
                {
                    errval = (ErrorCode)DllLoad.RpSetProperty(sessionId, devmode, id, IntPtr.Zero, ref size);
                }
                if (errval != ErrorCode.SUCCESS)
                {
                    lastError = errval;
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }
            finally
            {
                pinnedData.Free();
            }

            return errval;
        }

        // private Method

        private int CBFuncProc(UInt32 status)
        {
            // This runs when native code invokes the registered delegate. It filters the raw word
            // with SetReturnStatus and raises StatusCallback, with ?. skipping the raise once
            // every handler is removed. It then returns 0 to the native caller.
            StatusCallback?.Invoke(SetReturnStatus(status));

            return 0;
        }

        /// <summary>
        /// Only the bits named in ASB are kept, and all others are dropped. For example, 0x00000481
        /// becomes ASB_VP_ERR | ASB_COVER_OPEN | ASB_NOW_PRINTING, while 0x00000020 has no ASB name
        /// and yields 0.
        /// </summary>
        private ASB SetReturnStatus(UInt32 dwStatus)
        {
            ASB rc = 0;

            if ((dwStatus & (UInt32)ASB.ASB_VP_ERR) != 0)
            {
                rc = (rc | ASB.ASB_VP_ERR);
            }
            // Bit 0x2 is also ASB_HARDWARE_ERR, so setting it here covers both names.
            if ((dwStatus & (UInt32)ASB.ASB_HEAD_ERR) != 0)
            {
                rc = (rc | ASB.ASB_HEAD_ERR);
            }
            if ((dwStatus & (UInt32)ASB.ASB_HEAD_ERR) != 0)
            {
                rc = (rc | ASB.ASB_HEAD_ERR);
            }
            if ((dwStatus & (UInt32)ASB.ASB_HEAD_TEMPERATUR_ERR) != 0)
            {
                rc = (rc | ASB.ASB_HEAD_TEMPERATUR_ERR);
            }
            if ((dwStatus & (UInt32)ASB.ASB_AUTOCUTTER_ERR) != 0)
            {
                rc = (rc | ASB.ASB_AUTOCUTTER_ERR);
            }
            if ((dwStatus & (UInt32)ASB.ASB_RECEIPT_END) != 0)
            {
                rc = (rc | ASB.ASB_RECEIPT_END);
            }
            if ((dwStatus & (UInt32)ASB.ASB_COVER_OPEN) != 0)
            {
                rc = (rc | ASB.ASB_COVER_OPEN);
            }
            if ((dwStatus & (UInt32)ASB.ASB_PAPER_FEED) != 0)
            {
                rc = (rc | ASB.ASB_PAPER_FEED);
            }
            if ((dwStatus & (UInt32)ASB.ASB_NOW_PRINTING) != 0)
            {
                rc = (rc | ASB.ASB_NOW_PRINTING);
            }
            if ((dwStatus & (UInt32)ASB.ASB_RETURN_WAITING) != 0)
            {
                rc = (rc | ASB.ASB_RETURN_WAITING);
            }
            if ((dwStatus & (UInt32)ASB.ASB_DRAWER_KICK) != 0)
            {
                rc = (rc | ASB.ASB_DRAWER_KICK);
            }
            if ((dwStatus & (UInt32)ASB.ASB_FLASH_MEMORY_REWRITING) != 0)
            {
                rc = (rc | ASB.ASB_FLASH_MEMORY_REWRITING);
            }
            if ((dwStatus & (UInt32)ASB.ASB_PERIPHERAL_EQUIPMENT) != 0)
            {
                rc = (rc | ASB.ASB_PERIPHERAL_EQUIPMENT);
            }
            if ((dwStatus & (UInt32)ASB.ASB_AUTORECOVER_ERR) != 0)
            {
                rc = (rc | ASB.ASB_AUTORECOVER_ERR);
            }
            if ((dwStatus & (UInt32)ASB.ASB_UNRECOVER_ERR) != 0)
            {
                rc = (rc | ASB.ASB_UNRECOVER_ERR);
            }
            // The mask is cast to UInt32 because ASB is uint-based, so the top bit 0x80000000
            // compares without a sign problem.
            if ((dwStatus & (UInt32)ASB.ASB_NO_RESPONSE) != 0)
            {
                rc = (rc | ASB.ASB_NO_RESPONSE);
            }

            return rc;
        }

        /// <summary>
        /// The DirectIOEx overloads share this method. It sends writeData, reads into readData, and
        /// on success hands back a resized readData through ref.
        /// </summary>
        private ErrorCode ComDirectIOEx(byte[] writeData, ref byte[] readData, int timeout, bool readFlag, byte option)
        {
            ErrorCode errval;
            // Both arrays are pinned so native code can use their addresses. The handles are freed
            // in finally whether the call returns or throws.
            GCHandle pinnedReadData = GCHandle.Alloc(readData, GCHandleType.Pinned);
            GCHandle pinnedWriteData = GCHandle.Alloc(writeData, GCHandleType.Pinned);

            try
            {
                UInt32 readDataLength;

                readDataLength = (UInt32)readData.Length;
                // Each empty side is sent as IntPtr.Zero rather than as the address of an empty
                // array. The four branches cover both empty, write only, read only, and both
                // present.
                if ((readDataLength == 0) && (writeData.Length == 0))
                {
                    errval = (ErrorCode)DllLoad.RpDirectIOEx(sessionId, (UInt32)writeData.Length, IntPtr.Zero,
                        ref readDataLength, IntPtr.Zero, (UInt32)timeout, readFlag, option);
                }
                else if (readDataLength == 0)
                {
                    errval = (ErrorCode)DllLoad.RpDirectIOEx(sessionId, (UInt32)writeData.Length, pinnedWriteData.AddrOfPinnedObject(),
                        ref readDataLength, IntPtr.Zero, (UInt32)timeout, readFlag, option);
                }
                else if (writeData.Length == 0)
                {
                    errval = (ErrorCode)DllLoad.RpDirectIOEx(sessionId, (UInt32)writeData.Length, IntPtr.Zero,
                        ref readDataLength, pinnedReadData.AddrOfPinnedObject(), (UInt32)timeout, readFlag, option);
                }
                else
                {
                    errval = (ErrorCode)DllLoad.RpDirectIOEx(sessionId, (UInt32)writeData.Length, pinnedWriteData.AddrOfPinnedObject(),
                        ref readDataLength, pinnedReadData.AddrOfPinnedObject(), (UInt32)timeout, readFlag, option);
                }
                // On success, readData is replaced by a copy resized to the length native code
                // reported, so a 4096-byte buffer with 12 reported becomes 12 bytes. On failure,
                // readData is left as passed.
                if (errval == ErrorCode.SUCCESS)
                {
                    Array.Resize(ref readData, (Int32)readDataLength);
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                // lastError is set here too, and the public caller then sets it again to the same
                // ERR_ABORT when it sees the non-success code.
                lastError = errval;
            }
            finally
            {
                pinnedWriteData.Free();
                pinnedReadData.Free();
            }
            return errval;
        }

        /// <summary>
        /// This follows the same pinning and resize pattern as ComDirectIOEx, but the command is
        /// named by a string instead of sent as bytes. Only the read buffer can be empty, in which
        /// case it becomes IntPtr.Zero.
        /// </summary>
        private ErrorCode ComDirectSendRead(string commandName, string readType, ref byte[] readData, int timeout, bool readFlag)
        {
            ErrorCode errval;
            GCHandle pinnedReadData = GCHandle.Alloc(readData, GCHandleType.Pinned);

            try
            {
                UInt32 readDataLength;

                readDataLength = (UInt32)readData.Length;

                if (readDataLength == 0)
                {
                    errval = (ErrorCode)DllLoad.RpDirectSendReadW(sessionId, commandName, readType,
                        ref readDataLength, IntPtr.Zero, (UInt32)timeout, readFlag);
                }
                else
                {
                    errval = (ErrorCode)DllLoad.RpDirectSendReadW(sessionId, commandName, readType,
                        ref readDataLength, pinnedReadData.AddrOfPinnedObject(), (UInt32)timeout, readFlag);
                }
                if (errval == ErrorCode.SUCCESS)
                {
                    Array.Resize(ref readData, (Int32)readDataLength);
                }
            }
            catch
            {
                errval = ErrorCode.ERR_ABORT;
                lastError = errval;
            }
            finally
            {
                pinnedReadData.Free();
            }
            return errval;
        }

    }
}
