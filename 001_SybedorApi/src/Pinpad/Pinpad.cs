using Sybedor.Api.IO;
using Sybedor.Api.Tlv;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Sybedor.Api.RFID;
using Sybedor.Api.Util;

namespace Sybedor.Api.Pinpad
{
    public class Pinpad : IDisposable
    {
        private const int MAX_PACKET_SIZE = 2056;
        private const int DEFAULT_TIMEOUT = 5000;

        private const int COMMAND_3DES = 0x31;
        private const int COMMAND_CA = 0x32;
        private const int COMMAND_SMART_CARD = 0x33;
        private const int COMMAND_MAGNETIC_CARD = 0x34;
        private const int COMMAND_IO = 0x35;
        private const int COMMAND_SYSTEM = 0x36;
        private const int COMMAND_EMV2 = 0x37;
        private const int COMMAND_BARCODE = 0x38;

        private const int EVENT_SWITCH1_ON = 0x01;
        private const int EVENT_SWITCH1_OFF = 0x02;
        private const int EVENT_SWITCH2_ON = 0x03;
        private const int EVENT_SWITCH2_OFF = 0x04;
        private const int EVENT_BARCODE = 0x05;
        private const int EVENT_MAGNETIC_CARD = 0x06;
        private const int EVENT_SMART_CARD_IN = 0x07;
        private const int EVENT_SMART_CARD_OUT = 0x08;
        private const int EVENT_BLUETOOTH_DATA = 0x09;
        private const int EVENT_RF = 0x0A;
        private const int EVENT_EMV2 = 0x0B;

        public const int CP_LATIN1 = 0;
        public const int CP_LATIN2 = 1;
        public const int CP_LATIN3 = 2;
        public const int CP_LATIN4 = 3;
        public const int CP_CYRILLIC = 4;
        public const int CP_ARABIC = 5;
        public const int CP_GREEK = 6;
        public const int CP_HEBREW = 7;
        public const int CP_LATIN5 = 8;
        public const int CP_LATIN6 = 9;

        public const int LANG_ENGLISH = 0 ;
	    public const int LANG_BULGARIAN = 1 ;
	    public const int LANG_ESPANIOL = 2 ;
	    public const int LANG_RUSSIAN = 3 ;
	    public const int LANG_ROMANIAN = 4 ;
	    public const int LANG_FRENCH = 5 ;
	    public const int LANG_FINISH = 6 ;
	    public const int LANG_SWEDISH = 7 ;

        public const int COLOR_WHITE = 0;
        public const int COLOR_BLACK = 1;
        public const int COLOR_INVERTED = 2;

        public const int FONT_6X8 = 0;
        public const int FONT_8X16 = 1;
        public const int FONT_4X6 = 2;
        public const int FONT_SMALL = 0;
        public const int FONT_NORMAL = 1;
        public const int FONT_LARGE = 2;
        public const int FONT_12X12_JPN = 3;
        public const int FONT_6X10_JPN = 4;

        public const int ENABLE_BUTTON1_PRESS = 0x00000002;
        public const int ENABLE_BUTTON1_RELEASE = 0x00000004;
        public const int ENABLE_BUTTON1 = ENABLE_BUTTON1_PRESS | ENABLE_BUTTON1_RELEASE;
        public const int ENABLE_BUTTON2_PRESS = 0x00000008;
        public const int ENABLE_BUTTON2_RELEASE = 0x00000010;
        public const int ENABLE_BUTTON2 = ENABLE_BUTTON2_PRESS | ENABLE_BUTTON2_RELEASE;
        public const int ENABLE_BARCODE = 0x00000020;
        public const int ENABLE_MAGNETIC_CARD = 0x00000040;
        public const int ENABLE_SMART_CARD_INSERT = 0x00000080;
        public const int ENABLE_SMART_CARD_REMOVE = 0x00000100;
        public const int ENABLE_SMART_CARD = ENABLE_SMART_CARD_INSERT | ENABLE_SMART_CARD_REMOVE;

        public const int SC_SLOT_MAIN = 0x00;
        public const int SC_SLOT_SAM = 0x01;

        public const int SC_VOLTAGE_3 = 0x03;
        public const int SC_VOLTAGE_5 = 0x05;

        public const int SC_PROTOCOL_T0 = 0x00;
        public const int SC_PROTOCOL_T1 = 0x01;

        public const int ERROR_NONE = 0;
        public const int ERROR_GENERAL = 1;
        public const int ERROR_INVALID_COMMAND = 2;
        public const int ERROR_INVALID_PARAM = 3;
        public const int ERROR_INVALID_ADDRESS = 4;
        public const int ERROR_INVALID_VALUE = 5;
        public const int ERROR_INVALID_LENGTH = 6;
        public const int ERROR_NOT_PERMIT = 7;
        public const int ERROR_NO_DATA = 8;
        public const int ERROR_TIMEOUT = 9;
        public const int ERROR_INVALID_KEY_NUMBER = 10;
        public const int ERROR_INVALID_KEY_ATTRIBUTES = 11;
        public const int ERROR_INVALID_DEVICE = 12;
        public const int ERROR_NOT_SUPPORT = 13;
        public const int ERROR_PIN_LIMIT = 14;
        public const int ERROR_FLASH = 15;
        public const int ERROR_HARDWARE = 16;
        public const int ERROR_INVALID_CRC = 17;
        public const int ERROR_CANCEL = 18;
        public const int ERROR_INVALID_SIGNATURE = 19;
        public const int ERROR_INVALID_HEADER = 20;
        public const int ERROR_INVALID_PASSWORD = 21;
        public const int ERROR_INVALID_KEY_FORMAT = 22;
        public const int ERROR_SCR = 23;
        public const int ERROR_HAL = 24;
        public const int ERROR_INVALID_KEY = 25;
        public const int ERROR_NO_PIN_DATA = 26;
        public const int ERROR_INVALID_REMINDER = 27;
        public const int ERROR_NOT_INIT = 28;
        public const int ERROR_LIMIT = 29;
        public const int ERROR_INVALID_SEQUENCE = 30;
        public const int ERROR_NO_PERMISSION = 31;
        public const int ERROR_NO_TMK = 32;
        public const int ERROR_INVALID_KEK = 33;
        public const int ERROR_DUPLICATE_KEY = 34;
        public const int ERROR_KEYBOARD = 35;
        public const int ERROR_KEYBOARD_NOT_CALIBRATED = 36;
        public const int ERROR_KEYBOARD_FAILED = 37;
        public const int ERROR_DEVICE_BUSY = 38;
        public const int ERROR_TAMPERED = 39;
        public const int ERROR_EMSR = 40;
        public const int ERROR_ACCEPT = 41;
        public const int ERROR_INVALID_PAN = 42;
        public const int ERROR_NOT_ENOUGH_MEMORY = 43;
        public const int ERROR_EMV = 44;
        public const int ERROR_CRYPTOGRAPHY = 45;
        public const int ERROR_COMMUNICATION = 46;
        public const int ERROR_INVALID_VERSION = 47;
        public const int ERROR_NOPAPER = 48;
        public const int ERROR_OVERHEATED = 49;
        public const int ERROR_NOT_CONNECTED = 50;        

        public const int EMV2_MESSAGE_UI_NOT_WORKING = 0x00;
        public const int EMV2_MESSAGE_UI_APPROVED = 0x03;
        public const int EMV2_MESSAGE_UI_DECLINED = 0x07;
        public const int EMV2_MESSAGE_UI_PLEASE_ENTER_PIN = 0x09;
        public const int EMV2_MESSAGE_UI_ERROR_PROCESSING = 0x0F;
        public const int EMV2_MESSAGE_UI_REMOVE_CARD = 0x10;
        public const int EMV2_MESSAGE_UI_PRESENT_CARD = 0x15;
        public const int EMV2_MESSAGE_UI_IDLE = 0x14;
        public const int EMV2_MESSAGE_UI_PROCESSING = 0x16;
        public const int EMV2_MESSAGE_UI_CARD_READ_OK_REMOVE = 0x17;
        public const int EMV2_MESSAGE_UI_TRY_OTHER_INTERFACE = 0x18;
        public const int EMV2_MESSAGE_UI_CARD_COLLISION = 0x19;
        public const int EMV2_MESSAGE_UI_SIGN_APPROVED = 0x1a;
        public const int EMV2_MESSAGE_UI_ONLINE_AUTHORISATION = 0x1B;
        public const int EMV2_MESSAGE_UI_TRY_OTHER_CARD = 0x1C;
        public const int EMV2_MESSAGE_UI_INSERT_CARD = 0x1D;
        public const int EMV2_MESSAGE_UI_CLEAR_DISPLAY = 0x1E;
        public const int EMV2_MESSAGE_UI_SEE_PHONE = 0x20;
        public const int EMV2_MESSAGE_UI_PRESENT_CARD_AGAIN = 0x21;
        public const int EMV2_MESSAGE_UI_NA = 0xFF;

        public const int EMV2_STATUS_UI_NOT_READY = 0x00;
        public const int EMV2_STATUS_UI_IDLE = 0x01;
        public const int EMV2_STATUS_UI_READY_TO_READ = 0x02;
        public const int EMV2_STATUS_UI_PROCESSING = 0x03;
        public const int EMV2_STATUS_UI_CARD_READ_SUCCESS = 0x04;
        public const int EMV2_STATUS_UI_ERROR_PROCESSING = 0x05;

        private const int EMV2_EVENT_ONLINE_AUTHORIZATION = 0x81;
        private const int EMV2_EVENT_UPDATE_UI = 0x82;
        private const int EMV2_EVENT_COMPLETE = 0x83;

        private const int EMV2_CONFIG_CHIP = 0x00;
        private const int EMV2_CONFIG_CONTACTLESS = 0x01;
        private const int EMV2_CONFIG_CHIP_CA_KEYS = 0x02;
        private const int EMV2_CONFIG_CL_CA_KEYS = 0x03;
        private const int EMV2_CONFIG_PARAMS = 0x04;

        public const int EMV2_INTERFACE_CONTACT = 0x01;
        public const int EMV2_INTERFACE_CONTACTLESS = 0x02;
        public const int EMV2_INTERFACE_MAGNETIC = 0x04;
        public const int EMV2_INTERFACE_MANUAL = 0x08;

        public const int EMV2_RESULT_ABORTED = 0xFFFF;
        public const int EMV2_RESULT_APPROVED = 0x0800;
        public const int EMV2_RESULT_DECLINED = 0x0400;
        public const int EMV2_RESULT_TRY_ANOTHER_INTERFACE = 0x0100;
        public const int EMV2_RESULT_END_APPLICATION = 0x0000;

        public const int ALG_APDU_DUKPT = 0;
        public const int HASH_SHA1 = 1;
        public const int HASH_SHA256 = 2;
        public const int HASH_MD5 = 3;
        public const int HASH_HDES = 4;
        public const int HASH_RIPEMD = 5;

        public const int MAC_MODE_1 = 1;
        public const int MAC_MODE_3 = 3;
        public const int MAC_MODE_B = 11;

        public const int TYPE_ICC = 0;
        public const int TYPE_PIN = 1;

        public const int ANIM_ALL = -1;
        public const int ANIM_INSERT_CARD = 0;
        public const int ANIM_REMOVE_CARD = 1;
        public const int ANIM_BUSY = 2;
        public const int ANIM_DROP = 3;
        public const int ANIM_INSERT_SMARTCARD = 4;
        public const int ANIM_INSERT_MAGNETIC_CARD = 5;

        public const int KEY_TR31 = 0x00;
        public const int KEY_KEK_DATA_ENC = 0x02;
        public const int KEY_KEK_DATA_DEC = 0x03;
        public const int KEY_KEK_PIN = 0x04;
        public const int KEY_KEK_MAC1 = 0x05;
        public const int KEY_KEK_MAC3 = 0x06;
        public const int KEY_KEK_MAC1A = 0x07;
        public const int KEY_KEK_DUKPT = 0x08;

        public const int KEY_DATA_ENC = 0x12;
        public const int KEY_DATA_DEC = 0x13;
        public const int KEY_PIN = 0x14;
        public const int KEY_MAC1 = 0x15;
        public const int KEY_MAC3 = 0x16;
        public const int KEY_MAC1A = 0x17;
        public const int KEY_DUKPT = 0x18;

        public const int MS_ENCRYPTION_NONE = 0;
        public const int MS_ENCRYPTION_3DES = 1;

        public const int DUKPT = 0x02;
        public const int MKSK = 0x03;
        public const int FIXED = 0x04;

        public const int ISO0 = 0x04;
        public const int ISO1 = 0x05;
        public const int ISO3 = 0x0D;

        public const int TRACK_1 = 0x01;
        public const int TRACK_2 = 0x02;
        public const int TRACK_3 = 0x04;
        public const int TRACKS_PREFIX = 0x80;

        public const int KEY_TYPE_AES128_ECB = 1;
        public const int KEY_TYPE_AES128_CBC = 2;
        public const int KEY_TYPE_AES256_ECB = 3;
        public const int KEY_TYPE_AES256_CBC = 4;
        public const int KEY_TYPE_3DES_ECB = 5;
        public const int KEY_TYPE_3DES_CBC = 6;
        public const int KEY_TYPE_DUKPT_3DES_ECB = 7;
        public const int KEY_TYPE_DUKPT_3DES_CBC = 8;
        public const int KEY_TYPE_DUKPT_AES128_ECB = 9;
        public const int KEY_TYPE_DUKPT_AES128_CBC = 10;

        public const int TAGS_FORMAT_SYBEDOR = 0x01;
        
        public const int IMAGE_FORMAT_MONO_VERTICAL = 0x00;
        public const int IMAGE_FORMAT_MONO_HORIZONTAL = 0x01;
        public const int IMAGE_FORMAT_COLOR_2222 = 0x02;
        public const int IMAGE_FORMAT_COLOR_332 = 0x03;
        public const int IMAGE_FORMAT_COLOR_565 = 0x04;
        public const int IMAGE_FORMAT_COLOR_888 = 0x05;
        public const int IMAGE_FORMAT_FILE = 0x06;

        public const int EMV_AUTH_RESULT_SUCCESS = 0x01;
        public const int EMV_AUTH_RESULT_FAILURE = 0x02;
        public const int EMV_AUTH_FAIL_SEC_DEVICE_FAIL  = 0x03;
		public const int EMV_AUTH_FAIL_PIN_ENTRY_NOT_DONE = 0x04;
		public const int EMV_AUTH_FAIL_USER_CANCELLATION = 0x05;

        public const int EMV_CERTIFICATE_AAC = 0x00;
        public const int EMV_CERTIFICATE_TC = 0x01;
        public const int EMV_CERTIFICATE_ARQC = 0x02;
        public const int EMV_CERTIFICATE_AC_TYPES = 0x03;

        public const int EMV_RISK_CDOL_1 = 0x01;
        public const int EMV_RISK_CDOL_2 = 0x02;

        public const int EMV_BYPASS_CURRENT_METHOD_MODE = 0x00;
        public const int EMV_BYPASS_ALL_METHODS_MODE = 0x01;

        public const int EMV2_ALG_AES256 = 0;
        public const int EMV2_ALG_EH_ECC = 1;
        public const int EMV2_ALG_EH_AES256 = 2;
        public const int EMV2_ALG_EH_IDTECH = 3;
        public const int EMV2_ALG_EH_MAGTEK = 4;
        public const int EMV2_ALG_EH_3DES = 5;

        public const int EMV2_KEY_AUTHENTICATION = 0x00;
        public const int EMV2_KEY_EH_AES256_LOADING = 0x02;
        public const int EMV2_KEY_EH_AES256_ENCRYPTION1 = 0x01;
        public const int EMV2_KEY_EH_AES256_ENCRYPTION2 = 0x03;
        public const int EMV2_KEY_EH_AES256_ENCRYPTION3 = 0x04;
        public const int EMV2_KEY_EH_AES128_ENCRYPTION1 = 0x09;
        public const int EMV2_KEY_EH_AES128_ENCRYPTION2 = 0x0B;
        public const int EMV2_KEY_EH_AES128_ENCRYPTION3 = 0x0C;
        public const int EMV2_KEY_EH_TMK_AES = 0x10;
        public const int EMV2_KEY_EH_DUKPT_MASTER1 = 0x20;
        public const int EMV2_KEY_EH_DUKPT_MASTER2 = 0x21;
        public const int EMV2_KEY_EH_DUKPT_MASTER3 = 0x22;

        private IInputStream mBaseInputStream;
        private IOutputStream mBaseOutputStream;
        private byte[] mPacketBuffer;
        private int mPacketBufferLen;
        private int mRecvTimeout;
        private IOException mLastError;
        private bool mEnterPinActive;
        private int mDisplayWidth;
        private int mDisplayHeight;
        private PinpadListener mPinpadListener;
        private SmartCardListener mSmartCardListener;
        private BarcodeListener mBarcodeListener;
        private MagstripeListener mMagstripeListener;
        private Emv2Listener mEmv2Listener;
        private RfStateChangedListener mRfStateChangedListener;
        private static bool sDebug;

        private int mEMVLastStatus;

        private List<byte> mRfIdBuffer;

        public Pinpad(IInputStream input, IOutputStream output)
        {
            if (input == null)
            {
                throw new ArgumentException("The argument 'in' is null");
            }
            if (output == null)
            {
                throw new ArgumentException("The argument 'out' is null");
            }

            mBaseInputStream = input;
            mBaseOutputStream = output;
            mRecvTimeout = DEFAULT_TIMEOUT;
            mPacketBuffer = new byte[MAX_PACKET_SIZE];
            mPacketBufferLen = 0;

            new Thread(Receive).Start();

            try
            {
                Init();
            }
            catch
            {
                // ignore the exception; will be reported later
            }
        }

        private void Init()
        {
            DeviceInfo devinfo = SysGetDeviceInfo();
            mDisplayWidth = devinfo.DisplayWidth;
            mDisplayHeight = devinfo.DisplayHeight;
        }

        public static void SetDebug(bool on)
        {
            sDebug = on;
        }

        /**
         * Set the receive timeout used for command execution.
         * @param ms timeout in milliseconds.
         */
        public void SetRecvTimeout(int ms)
        {
            mRecvTimeout = ms;
        }
        
        /**
         * Set the listener for release.
         * @param listener the listener.
         */
        public void SetPinpadListener(PinpadListener listener)
        {
            this.mPinpadListener = listener;
        }

        private void invokePinpadRelease()
        {
            PinpadListener l = this.mPinpadListener;
            if (l != null)
            {
                new Thread(() => l.OnPinpadRelease()).Start();
            }
        }
        
        /**
         * Set the listener for smart card events.
         * @param listener the listener.
         */
        public void SetSmartCardListener(SmartCardListener listener)
        {
            this.mSmartCardListener = listener;
        }
        
        /**
         * Set the listener for rf state events.
         * @param listener the listener.
         */
        public void SetRfStateChage(RfStateChangedListener listener)
        {
            this.mRfStateChangedListener = listener;
        }

        private void invokeSmartCardInserted()
        {
            SmartCardListener l = mSmartCardListener;
            if (l != null)
            {
                new Thread(() => l.OnSmartCardInserted()).Start();
            }
        }

        private void invokeSmartCardRemoved()
        {
            SmartCardListener l = mSmartCardListener;
            if (l != null)
            {
                new Thread(() => l.OnSmartCardRemoved()).Start();
            }
        }

        private void InvokeRfStateChanged(byte[] data)
        {
            RfStateChangedListener l = mRfStateChangedListener;
            if (l != null)
            {
                new Thread(() => l.OnRfStateChanged(data)).Start();
            }
        }

        /**
         * Set the listener for barcode events.
         * @param listener the listener.
         */
        public void SetBarcodeListener(BarcodeListener listener)
        {
            this.mBarcodeListener = listener;
        }

        private void invokeBarcodeRead()
        {
            BarcodeListener l = mBarcodeListener;
            if (l != null)
            {
                new Thread(() => l.OnBarcodeRead()).Start();
            }
        }

        /**
         * Set the listener for magnetic card events.
         * @param listener the listener.
         */
        public void SetMagstripeListener(MagstripeListener listener)
        {
            this.mMagstripeListener = listener;
        }

        private void invokeMagstripeRead()
        {
            MagstripeListener l = mMagstripeListener;
            if (l != null)
            {
                new Thread(() => l.OnMagstripeRead()).Start();
            }
        }

        public void SetEmv2Listener(Emv2Listener listener)
        {
            this.mEmv2Listener = listener;
        }

        private void invokeEmv2OnlineAuthorize(byte[] data)
        {
            Emv2Listener l = this.mEmv2Listener;
            if (l != null)
            {
                new Thread(() => l.OnOnlineAuthorisationRequest(this, data)).Start();
            }
        }

        private void invokeEmv2UpdateUserInterface(int message, int status, int hold)
        {
            Emv2Listener l = this.mEmv2Listener;
            if (l != null)
            {
                new Thread(() => l.OnUpdateUserInterface(this, message, status, hold)).Start();
            }
        }

        private void invokeEmv2TransactionFinish(byte[] data)
        {
            Emv2Listener l = this.mEmv2Listener;
            if (l != null)
            {
                new Thread(() => l.OnTransactionFinish(this, data)).Start();
            }
        }

        /**
         * Returns screen width in pixels for this pinpad.
         * @return width in pixels.
         */
        public int DisplayWidth
        {
            get
            {
                return mDisplayWidth;
            }
        }

        /**
         * Returns screen height in pixels for this pinpad.
         * @return height in pixels.
         */
        public int DisplayHeight
        {
            get
            {
                return mDisplayHeight;
            }
        }

        /**
         * Dispose this API instance.
         */
        public void Dispose()
        {
            mLastError = new IOException("The object is disposed");
        }

        private static string ByteArrayToHexString(byte[] data, int offset, int length)
        {
            char[] HEX_CHARS = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            char[] buf = new char[length * 3];
            int pos = 0;
            for (int i = 0; i < length; i++)
            {
                buf[pos++] = HEX_CHARS[(data[offset + i] >> 4) & 0x0F];
                buf[pos++] = HEX_CHARS[data[offset + i] & 0x0F];
                buf[pos++] = ' ';
            }
            return new string(buf, 0, pos);
        }

        private static string ByteArrayToHexString(byte[] data)
        {
            return ByteArrayToHexString(data, 0, data.Length);
        }

        private int read(byte[] b, int off, int len)
        {
            int readLength = mBaseInputStream.Read(b, off, len);
            if (readLength < 0)
            {
                throw new IOException("The end of stream has been reached.");
            }
            if (readLength == 0)
            {
                Thread.Sleep(10);
            }
            return readLength;
        }

        private void Write(byte[] data)
        {
            mBaseOutputStream.Write(data, 0, data.Length);
        }

        private void WritePacket(int command, byte[] data, int offset, int length)
        {
            byte[] buf = new byte[5 + length + 1];
            int pos = 0;
            int lrc = 0;
            buf[pos++] = 0x3E;
            buf[pos++] = (byte)command;
            buf[pos++] = 0x00;
            buf[pos++] = (byte)(length >> 8);
            buf[pos++] = (byte)(length);
            if (data != null && length > 0)
            {
                Array.Copy(data, offset, buf, pos, length);
                pos += length;
            }
            for (int i = 0; i < pos; i++)
            {
                lrc ^= (buf[i] & 0xFF);
            }
            buf[pos] = (byte)(lrc & 0xFF);
            if (sDebug)
            {
                Log.LogD("Pinpad::WritePacket: ", buf);
            }
            Write(buf);
        }

        private void WritePacket(int command, byte[] data)
        {
            WritePacket(command, data, 0, data.Length);
        }

        private byte[] ReadPacket(int ms)
        {
            long deadline = Environment.TickCount + ms;
            while (mPacketBufferLen == 0)
            {
                if (deadline < Environment.TickCount)
                {
                    throw new IOException("Operation timeout expired");
                }
                Thread.Sleep(10);
            }
            byte[] result = null;
            lock (mPacketBuffer)
            {
                try
                {
                    int status = mPacketBuffer[2] & 0xFF;
                    if (status != ERROR_NONE)
                    {
                        throw new PinpadException(status);
                    }
                    int dataLen = ((mPacketBuffer[3] & 0xFF) << 8) + (mPacketBuffer[4] & 0xFF);
                    result = new byte[dataLen];
                    Array.Copy(mPacketBuffer, 5, result, 0, dataLen);
                }
                finally
                {
                    mPacketBufferLen = 0;
                }
            }
            return result;
        }

        private void ClearPacketBuffer()
        {
            lock (mPacketBuffer)
            {
                mPacketBufferLen = 0;
            }
        }

        private void Receive()
        {
            byte[] packetBuffer = new byte[MAX_PACKET_SIZE];
            int packetLen = 0;
            while (mLastError == null)
            {
                try
                {
                    int expectedLen = 6;
                    if (packetLen < expectedLen)
                    {
                        packetLen += read(packetBuffer, packetLen, packetBuffer.Length - packetLen);
                        continue;
                    }
                    expectedLen = 6 + ((packetBuffer[3] & 0xFF) << 8) + (packetBuffer[4] & 0xFF);
                    if (packetLen < expectedLen)
                    {
                        packetLen += read(packetBuffer, packetLen, packetBuffer.Length - packetLen);
                        Thread.Sleep(100);
                        continue;
                    }
                    int crc = 0;
                    for (int i = 0; i < expectedLen - 1; i++)
                    {
                        crc = crc ^ (packetBuffer[i] & 0xFF);
                    }
                    if (crc == (packetBuffer[expectedLen - 1] & 0xFF))
                    {
                        if (sDebug)
                        {
                            Log.LogD("Pinpad::Receive: ", packetBuffer, 0, expectedLen);
                        }
                        int request = packetBuffer[1] & 0xFF;
                        if (request != 0)
                        {
                            byte[] data = new byte[expectedLen - 6];
                            Array.Copy(packetBuffer, 5, data, 0, data.Length);
                            PostEvent(request, data);
                        }
                        else
                        {
                            lock (mPacketBuffer)
                            {
                                Array.Copy(packetBuffer, 0, mPacketBuffer, 0, expectedLen);
                                mPacketBufferLen = expectedLen;
                            }
                        }
                    }
                    else
                    {
                        throw new IOException("Invalid packet CRC");
                    }

                    Array.Copy(packetBuffer, expectedLen, packetBuffer, 0, packetLen - expectedLen);
                    packetLen -= expectedLen;
                }
                catch (Exception e)
                {
                    if (mLastError == null)
                    {
                        mLastError = new IOException(e.Message);
                    }
                }
            }
            invokePinpadRelease();
        }

        private byte[] ExecuteCmd(int command, byte[] data, int offset, int length, int ms)
        {
            lock (this)
            {
                ClearPacketBuffer();
                WritePacket(command, data, offset, length);
                return ReadPacket(ms);
            }
        }

        private byte[] ExecuteCmd(int command, byte[] data, int ms)
        {
            return ExecuteCmd(command, data, 0, data.Length, ms);
        }

        private byte[] ExecuteCmd(int command, byte[] data)
        {
            return ExecuteCmd(command, data, this.mRecvTimeout);
        }

        private void PostEvent(int evn, byte[] data)
        {
            switch (evn)
            {
                case EVENT_BARCODE:
                    invokeBarcodeRead();
                    break;
                case EVENT_MAGNETIC_CARD:
                    invokeMagstripeRead();
                    break;
                case EVENT_SMART_CARD_IN:
                    invokeSmartCardInserted();
                    break;
                case EVENT_SMART_CARD_OUT:
                    invokeSmartCardRemoved();
                    break;
                case EVENT_RF:
                    InvokeRfStateChanged(data);
                    break;
                case EVENT_EMV2:
                    TranslateContactlessEvent(data);
                    break;
            }
        }

        private void TranslateContactlessEvent(byte[] packet)
        {
            if (packet.Length < 2)
            {
                return;
            }
            int command = (packet[0] & 0xFF);
            byte[] data = new byte[packet.Length - 2];
            Array.Copy(packet, 2, data, 0, data.Length);

            switch (command)
            {
                case EMV2_EVENT_ONLINE_AUTHORIZATION:
                    invokeEmv2OnlineAuthorize(data);
                    break;
                case EMV2_EVENT_UPDATE_UI:
                    int message = 0;
                    int status = -1;
                    int hold = -1;
                    if (data.Length > 3)
                    {
                        message = ((data[2] & 0xFF) << 8) + (data[3] & 0xFF);
                    }
                    if (data.Length > 9)
                    {
                        status = (data[9] & 0xFF);
                    }
                    if (data.Length > 12)
                    {
                        hold = ((data[11] & 0xFF) << 8) + (data[12] & 0xFF);
                    }
                    invokeEmv2UpdateUserInterface(message, status, hold);
                    break;
                case EMV2_EVENT_COMPLETE:
                    invokeEmv2TransactionFinish(data);
                    break;
            }
        }

        /*********************************************************************************** 
         * Crypto functions
         ***********************************************************************************/

        /**
         * Calculates the hash of the specified data bytes using the provided hash algorithm.
         * @param type type of the hash algorithm used.
         * @param data specified data bytes to calculate hash of.
         * @return hash of the specified data.
         */
        public byte[] CryptoHash(int type, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            s.WriteByte((byte)type);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /**
         * Save operational keys to flash.
         * @throws IOException
         */
        public void CryptoSaveKeysToFlash()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x05);
            ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /**
         * Performs 3DES ECB algorithm on input data using a symmetric key stored in the device. 
         * @param decrypt {@code true} to perform decryption.
         * @param key id of stored triple DES key to be used for decryption.
         * @param vector nulls used as initial vector (must be provided although its value is ignored).
         * @param variant variant for the key stored in the device.
         * @param data data to be encrypted.
         * @return encrypted input data.
         * @throws IOException
         */
        public byte[] Crypt3DESECB(bool decrypt, int key, byte[] vector, byte[] variant, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x06);
            s.WriteByte((byte)(decrypt ? 0x01 : 0x00));
            s.WriteByte((byte)key);
            s.Write(vector, 0, vector.Length);
            s.Write(variant, 0, variant.Length);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /**
         * Performs 3DES CBC algorithm on input data using a symmetric key stored in the device. 
         * @param decrypt {@code true} to perform decryption.
         * @param key id of stored triple DES key to be used for decryption.
         * @param vector nulls used as initial vector (must be provided although its value is ignored).
         * @param variant variant for the key stored in the device.
         * @param data data to be encrypted.
         * @return encrypted input data.
         * @throws IOException
         */
        public byte[] Crypt3DESCBC(bool decrypt, int key, byte[] vector, byte[] variant, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x06);
            s.WriteByte((byte)(0x02 + (decrypt ? 0x01 : 0x00)));
            s.WriteByte((byte)key);
            s.Write(vector, 0, vector.Length);
            s.Write(variant, 0, variant.Length);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /**
         * Deletes an existing key from the device.
         * @param key id of stored triple DES key to be used for decryption.
         */
        public void CryptoDeleteKey(int key)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x09);
            s.WriteByte((byte)key);
            ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /**
         * Checks whether a key is loaded.
         * @param key id of stored triple DES key to be checked.
         * @return the device's response for the checked key.
         */
        public byte[] CryptoCheckKey(int key)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0A);
            s.WriteByte((byte)key);
            return ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /**
         * Performs ANSI X9.9 or ANSI X9.19 algorithm (according ot specified mode) on input data using a symmetric key stored in the device. 
         * @param mode ANSI X9.9 or ANSI X9.19 (see constants).
         * @param key id of stored triple DES key to be used for calculation.
         * @param vector nulls used as initial vector (must be provided although its value is ignored).
         * @param variant variant for the key stored in the device.
         * @param data data to be calculated.
         * @return MAC value.
         * @throws IOException 
         */
        public byte[] Crypto3DESCBCMAK(int mode, int key, byte[] vector, byte[] variant, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0C);
            s.WriteByte((byte)mode);
            s.WriteByte((byte)key);
            s.Write(vector, 0, vector.Length);
            s.Write(variant, 0, variant.Length);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /**
         * Performs ANSI X9.8 algorithm on input data using a symmetric key stored in the device. 
         * @param kek id of AB or BA key to be used for decryption of input data.
         * @param key id of TDES key to be added to U
         * @param usage 
         *            <ul>
                          <li><b>0x00</b> key will be added to U(pin encryption key)</li>
                          <li><b>0x01</b> key will be added to J(data encryption key)</li>
                          <li><b>0x02</b> key will be added to I(mack 1 key)</li>
                          <li><b>0x03</b> key will be added to SL(mack 3 key)</li>
                          <li><b>0x08</b> key will be added to E(data decryption key)</li>
                          <li><b>0x0A</b> key will be added to C(pin decryption key)</li>
                        </ul>
         * @param version key version
         * @param data input data.
         * @return decrypted input data.
         * @throws IOException
         */
        public byte[] CryptoExchangeECBKey(int kek, int key, int usage, int version, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0D);
            s.WriteByte((byte)kek);
            s.WriteByte((byte)key);
            s.WriteByte((byte)usage);
            s.WriteByte((byte)(usage == 0 ? 0 : version));
            s.WriteByte(0x00);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /// <summary>
        /// Exchanges a key in CBC mode using a stored key encryption key.
        /// </summary>       
        public byte[] cryptoExchangeCBCKey(int kek, int key, int usage, int version, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0D);
            s.WriteByte((byte)kek);
            s.WriteByte((byte)key);
            s.WriteByte((byte)usage);
            s.WriteByte((byte)(usage == 0 ? 0 : version));
            s.WriteByte(0x01);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_3DES, s.ToArray());
        }

        /*********************************************************************************** 
         * CA (SDA) functions
         ***********************************************************************************/

        /**
         * Imports CA public keys.
         * @param key id of CA key: 00 for global index of CA key and 01 for key of individual scheme.
         * @param ridi RID index - five bytes.
         * @param exponent public exponent.
         * @param module public module.
         * @throws IOException 
         */
        public void CaImportKey(int key, byte[] ridi, byte[] exponent, byte[] module)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x00);
            s.WriteByte((byte)key);
            s.Write(ridi, 0, ridi.Length);
            s.WriteByte((byte)exponent.Length);
            s.WriteByte((byte)module.Length);
            s.Write(exponent, 0, exponent.Length);
            s.Write(module, 0, module.Length);
            ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Writes current keys to FLASH.
         * @throws IOException 
         */
        public void CaWriteKeysToFlash()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Returns all imported keys. 
         * @return all imported keys
         * @throws IOException
         */
        public byte[] CaGetKeysData()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x02);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Imports CA certificate.
         * @param key id of CA certificate.
         * @param exponent certificate exponent.
         * @param reminder module reminder.
         * @param certificate certificate.
         * @return module reminder.
         * @throws IOException 
         */
        public byte[] CaImportIssuerKey(int key, byte[] exponent, byte[] reminder, byte[] certificate)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            s.WriteByte((byte)key);
            s.WriteByte((byte)exponent.Length);
            s.WriteByte((byte)reminder.Length);
            s.WriteByte((byte)certificate.Length);
            s.Write(exponent, 0, exponent.Length);
            s.Write(reminder, 0, reminder.Length);
            s.Write(certificate, 0, certificate.Length);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Imports ICC public key.
         * @param type key type - ICC or PIN (see constants).
         * @param exponent certificate exponent.
         * @param reminder module reminder.
         * @param certificate certificate.
         * @return module reminder.
         * @throws IOException
         */
        public byte[] CaImportICCKey(int type, byte[] exponent, byte[] reminder, byte[] certificate)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            s.WriteByte((byte)type);
            s.WriteByte((byte)exponent.Length);
            s.WriteByte((byte)reminder.Length);
            s.WriteByte((byte)certificate.Length);
            s.Write(exponent, 0, exponent.Length);
            s.Write(reminder, 0, reminder.Length);
            s.Write(certificate, 0, certificate.Length);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Calculates RSA algorithm for signature verification purpose.
         * @param type key type - ICC or PIN (see constants).
         * @param data input data.
         * @return calculated data.
         * @throws IOException
         */
        public byte[] CaRSAVerify(int type, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x05);
            s.WriteByte((byte)type);
            s.WriteByte((byte)data.Length);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /*********************************************************************************** 
         * Online DUKPT functions
         ***********************************************************************************/

        /**
         * Initiates loading of a new BDK in online style.
         * @param key the id of the key to be loaded.
         * @return key serial number (KSN)
         * @throws IOException
         */
        public byte[] DukptGenerateKeyOnline(int key)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x06);
            s.WriteByte((byte)key);

            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Calculates MAC value using current key for specified data.
         * @param vector vector used for the calculation.
         * @param data the data to be calculated.
         * @return the MAC value for the calculated data.
         * @throws IOException
         */
        public byte[] DukptCalculateMACOnline(byte[] vector, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x07);
            s.Write(vector, 0, vector.Length);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Returns current serial number.
         * @param key the id of the key used.
         * @return serial number of the current key.
         * @throws IOException
         */
        public byte[] DukptGetCurrentSerialOnline(int key)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x08);
            s.WriteByte((byte)key);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Encrypts specified data in ECB mode using current key.
         * @param vector vector used for encryption.
         * @param data specified data bytes to encrypting.
         * @return encrypted data bytes.
         * @throws IOException
         */
        public byte[] DukptEncryptECBOnline(byte[] vector, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x09);
            s.WriteByte(0x00);
            s.Write(vector, 0, vector.Length);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /**
         * Encrypts specified data in CBC mode using current key.
         * @param vector vector used for encryption.
         * @param data specified data bytes to encrypting.
         * @return encrypted data bytes.
         * @throws IOException
         */
        public byte[] DukptEncryptCBCOnline(byte[] vector, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x09);
            s.WriteByte(0x02);
            s.Write(vector, 0, vector.Length);
            s.Write(data, 0, data.Length);
            return ExecuteCmd(COMMAND_CA, s.ToArray());
        }

        /*********************************************************************************** 
         * Smart card commands
         ***********************************************************************************/

        /**
         * Initialises smart card properties and powers up the specified card slot.
         * The function sends SetupTime request to the card.
         * @param slot smart card slot id to be used.
         * @param voltage operating voltage (see constants).
         * @param protocol transmission protocol (see constants).
         * @throws IOException 
         */
        public void ScInit(int slot, int voltage, int protocol)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            s.WriteByte((byte)slot);
            s.WriteByte((byte)voltage);
            s.WriteByte((byte)protocol);
            ExecuteCmd(COMMAND_SMART_CARD, s.ToArray());
        }

        /**
         * Executes the power up procedure on the specified card slot. Returns the card Answer-To-Reset.
         * The function sends Reset request to the card.
         * @param slot smart card slot id to be used.
         * @return card Answer-To-Reset.
         */
        public byte[] ScCardPowerOn(int slot)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x02);
            s.WriteByte((byte)slot);
            return ExecuteCmd(COMMAND_SMART_CARD, s.ToArray());
        }

        /**
         * Executes the power down procedure on the specified card slot.
         * The function sends PowerOff request to the card.
         * @param slot smart card slot id to be used.
         */
        public void ScCardPowerOff(int slot)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            s.WriteByte((byte)slot);
            try
            {
                ExecuteCmd(COMMAND_SMART_CARD, s.ToArray());
            }
            catch (PinpadException)
            {
                /* ignore it */
            }
        }

        /**
         * Checks whether a smart card is inserted.
         * @throws IOException 
         */
        public void ScCheckCard(int slot)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            s.WriteByte((byte)slot);
            ExecuteCmd(COMMAND_SMART_CARD, s.ToArray());
        }

        /**
         * Deactivates the smart card shutdown procedure on the specified card slot.
         * @param slot smart card slot id to be used.
         * @throws IOException 
         */
        public void ScShutdown(int slot)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x06);
            ExecuteCmd(COMMAND_SMART_CARD, s.ToArray());
        }

        /**
         * Makes decryption of an encrypted APDU command sent for sensitive data. After that encrypts the APDU result together with the input data.
         * @param slot smart card slot id to be used.
         * @param algorithm algorithm used for decryption purpose - supported only DUKPT algorithm with value - 0.
         * @param keyID id of the stored BDK to be used for decryption.
         * @param data encrypted APDU command to be unencrypted.
         * @return result of the APDU command together with generated KSN concatenated.
         * @throws IOException
         */
        public byte[] ScEncryptedCAPDU(int slot, int algorithm, int keyID, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            if (algorithm == ALG_APDU_DUKPT)
            {
                byte[] ksn = DukptGenerateKeyOnline(keyID);
                s.WriteByte(0x07);
                s.WriteByte((byte)slot);

                s.Write(data, 0, data.Length);
                byte[] r = ExecuteCmd(COMMAND_SMART_CARD, s.ToArray());

                byte[] res = new byte[r.Length + ksn.Length];
                Array.Copy(r, 0, res, 0, r.Length);
                Array.Copy(ksn, 0, res, r.Length, ksn.Length);
                return res;
            }
            else
            {
                throw new ArgumentException("Invalid algorithm");
            }
        }

        /*********************************************************************************** 
         * Magnetic card commands
         ***********************************************************************************/

        /**
         * Enables magnetic card reading. 
         * @throws IOException
         */
        public void MsStart()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
        }

        /**
         * Forces magnetic card to be swiped.
         * @throws IOException 
         */
        public void MsPull()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x02);
            ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
        }

        /**
         * Returns loaded magnetic card into dukpt key with sessionid.
         * @return loaded magnetic card data.
         * @throws IOException
         */
        public byte[] MsGetCardData3DESCBC(int keyId, int sessionId)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0A);
            s.WriteByte(TRACKS_PREFIX | TRACK_1 | TRACK_2 | TRACK_3);
            s.WriteByte((byte)keyId);
            s.WriteByte((byte)(sessionId >> 24));
            s.WriteByte((byte)(sessionId >> 16));
            s.WriteByte((byte)(sessionId >> 8));
            s.WriteByte((byte)(sessionId));
            return ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
        }

        /**
         * Returns loaded magnetic card into dukpt key with sessionid.
         * @return loaded magnetic card data.
         * @throws IOException
         */
        public byte[] MsGetCardData3DESCBC(int mask, int keyId, int sessionId)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0A);
            s.WriteByte((byte)mask);
            s.WriteByte((byte)keyId);
            s.WriteByte((byte)(sessionId >> 24));
            s.WriteByte((byte)(sessionId >> 16));
            s.WriteByte((byte)(sessionId >> 8));
            s.WriteByte((byte)(sessionId));
            return ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
        }

        /**
         * Returns loaded magnetic card into mksk or fixed keys depend on parameter smart.
         * @return loaded magnetic card data.
         * @throws IOException
         */
        public byte[] MsGetCardData3DESCBC(bool smart, int keyId)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0E);
            s.WriteByte((byte)(smart ? 0x01 : 0x00));
            s.WriteByte((byte)keyId);
            return ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
        }

        /**
         * Disables magnetic card reads.
         * @throws IOException 
         */
        public void MsStop()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
        }

        /**
         * Returns loaded magnetic card cardholder name.
         * @return loaded magnetic card cardholder name.
         * @throws IOException
         */
        public string MsGetCardholder()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0D);
            byte[] data = ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        /**
         * Returns masked PAN.
         * @param unmaskedDigitsAtStart
         * @param unmaskedDigitsAtEnd
         * @param unmaskedDigitsAfter
         * @return
         * @throws IOException
         */
        public byte[] MsGetMaskedCardData(int unmaskedDigitsAtStart, int unmaskedDigitsAtEnd, int unmaskedDigitsAfter)
        {
            if (unmaskedDigitsAtStart < 0 || unmaskedDigitsAtStart > 6)
            {
                throw new ArgumentException("The argument 'unmaskedDigitsAtStart' must be between 0 and 6");
            }
            if (unmaskedDigitsAtEnd < 0 || unmaskedDigitsAtEnd > 4)
            {
                throw new ArgumentException("The argument 'unmaskedDigitsAtEnd' must be between 0 and 4");
            }
            if (unmaskedDigitsAfter < 0 || unmaskedDigitsAfter > 7)
            {
                throw new ArgumentException("The argument 'unmaskedDigitsAfter' must be between 0 and 7");
            }
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0B);
            s.WriteByte((byte)unmaskedDigitsAtStart);
            s.WriteByte((byte)unmaskedDigitsAtEnd);
            s.WriteByte((byte)unmaskedDigitsAfter);
            return ExecuteCmd(COMMAND_MAGNETIC_CARD, s.ToArray());
        }

        /*********************************************************************************** 
         * UI commands
         ***********************************************************************************/

        /**
         * Draws the specified string on text window position.
         * @param text string to be drawn.
         * @throws IOException
         */
        public void UiDrawString(byte[] text)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            s.Write(text, 0, text.Length);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Draws the specified string on text window position.
         * @param text string to be drawn.
         * @throws IOException 
         */
        public void UiDrawString(string text)
        {
            UiDrawString(Encoding.UTF8.GetBytes(text));
        }

        /**
         * Returns key code.
         * @return key (functional keys are ANDed with 0x80).
         * @throws IOException 
         */
        public int UiReadKey()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x02);
            return ExecuteCmd(COMMAND_IO, s.ToArray())[0] & 0xFF;
        }

        /**
         * Enables numeric/password mode.
         * @param x left X coordinate.
         * @param y top Y coordinate.
         * @param language language used for diplaying.
         * @param text query text.
         * @throws IOException 
         */
        public void UiEnableNumericMode(int x, int y, int language, byte[] text)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)language);
            s.Write(text, 0, text.Length);
            s.WriteByte(0x00);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Disables numeric/password mode.
         * @throws IOException 
         */
        public void UiDisableNumericMode()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Opens text window on the specified coordinates.
         * @param x left X coordinate.
         * @param y top y coordinate.
         * @param charsX text window width.
         * @param charsY text window height.
         * @param font font to be used.
         * @throws IOException 
         */
        public void UiOpenTextWindow(int x, int y, int charsX, int charsY, int font, int codepage)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x05);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)charsX);
            s.WriteByte((byte)charsY);
            s.WriteByte((byte)font);
            s.WriteByte((byte)codepage);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Requests keyboard capture or release from the host app.
         * @param capture true to capture or false to release.
         * @throws IOException 
         */
        public void UiKeyboardControl(bool capture)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x06);
            s.WriteByte((byte)(capture ? 0x01 : 0x00));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public void UiSetKeyTone(int frequency, int duration, int volume)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x07);
            s.WriteByte((byte)(frequency >> 8));
            s.WriteByte((byte)frequency);
            s.WriteByte((byte)(duration >> 8));
            s.WriteByte((byte)duration);
            s.WriteByte((byte)(volume));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Enter PIN pad entry mode (numeric mode is begin activated)
         * @param encrypted key type (true - 3DES, false - DUKPT)
         * @throws IOException 
         */
        public void UiEnterPin(bool encrypted)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x08);
            s.WriteByte((byte)(encrypted ? 0x01 : 0x00));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Enter PIN pad entry mode (numeric mode is begin activated)
         * @param x left X coordinate.
         * @param y top Y coordinate.
         * @param timeout timeout in seconds.
         * @param echo echo character.
         * @param message information message.
         * @throws IOException 
         */
        public void UiEnterPin(int x, int y, int timeout, char echo, byte[] message)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x09);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)timeout);
            s.WriteByte((byte)echo);
            s.Write(message, 0, message.Length);
            s.WriteByte(0x00);
            ExecuteCmd(COMMAND_IO, s.ToArray(), (timeout + 1) * 1000);
        }

        /**
         * Enter PIN pad entry mode (numeric mode is begin activated)
         * @param x left X coordinate.
         * @param y top Y coordinate.
         * @param timeout timeout in seconds.
         * @param echo echo character.
         * @param message information message - zero terminated string in UTF-8 or single byte charsets.
         * @throws java.io.IOException
         */
        public void UiEnterPin(int x, int y, int timeout, char echo, string message)
        {
            UiEnterPin(x, y, timeout, echo, Encoding.UTF8.GetBytes(message));
        }

        /**
         * Enter PIN pad entry mode in asynchronous mode.
         * @param x left X coordinate.
         * @param y top Y coordinate.
         * @param timeout timeout in seconds.
         * @param echo echo character.
         * @param minPin sets the min length for pin.
         * @param maxPin sets the max length for pin.
         * @param message information message - zero terminated string in UTF-8 or single byte charsets.
         * @param l PIN entry results listener.
         * @throws java.io.IOException
         */
        public void UiEnterPinAsync(int x, int y, int timeout, char echo, int minPin, int maxPin, byte[] message, PINEntryCompleteListener l)
        {
            if (l == null)
            {
                throw new ArgumentNullException("The parameter 'l' is null");
            }
            MemoryStream s = new MemoryStream();
            if (minPin >= 1 && maxPin >= minPin)
            {
                s.WriteByte(0x26);
            }
            else
            {
                s.WriteByte(0x20);
            }
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)echo);
            s.WriteByte((byte)timeout);
            if (minPin >= 1 && maxPin >= minPin)
            {
                s.WriteByte((byte)minPin);
                s.WriteByte((byte)maxPin);
            }
            s.Write(message, 0, message.Length);
            s.WriteByte(0);
            ExecuteCmd(COMMAND_IO, s.ToArray());
            mEnterPinActive = true;
            new Thread(() =>
            {
                int errorCode = ERROR_CANCEL;
                try
                {
                    s = new MemoryStream();
                    s.WriteByte(0x21);
                    while (mEnterPinActive)
                    {
                        try
                        {
                            ExecuteCmd(COMMAND_IO, s.ToArray());
                            errorCode = ERROR_NONE;
                            break;
                        }
                        catch (PinpadException ex)
                        {
                            if (ex.ErrorCode != ERROR_NO_DATA)
                            {
                                throw ex;
                            }
                        }
                        Thread.Sleep(100);
                    }
                    if (!mEnterPinActive)
                    {
                        s = new MemoryStream();
                        s.WriteByte(0x22);
                        ExecuteCmd(COMMAND_IO, s.ToArray());
                    }
                }
                catch (PinpadException ex)
                {
                    errorCode = ex.ErrorCode;
                }
                catch
                {
                    errorCode = -1;
                }
                new Thread(() => l.OnPINEntryComplete(errorCode)).Start();
            }).Start();
        }

        /**
         * Enter PIN pad entry mode in asynchronous mode.
         * @param x left X coordinate.
         * @param y top Y coordinate.
         * @param timeout timeout in seconds.
         * @param echo echo character.
         * @param message information message - zero terminated string in UTF-8 or single byte charsets.
         * @param l PIN entry results listener.
         * @throws java.io.IOException
         */
        public void UiEnterPinAsync(int x, int y, int timeout, char echo, byte[] message, PINEntryCompleteListener l)
        {
            UiEnterPinAsync(x, y, timeout, echo, 0, 0, message, l);
        }

        /**
         * Enter PIN pad entry mode in asynchronous mode.
         * @param x left X coordinate.
         * @param y top Y coordinate.
         * @param timeout timeout in seconds.
         * @param echo echo character.
         * @param minPin
         * @param maxPin
         * @param message information message - zero terminated string in UTF-8 or single byte charsets.
         * @param l PIN entry results listener.
         * @throws java.io.IOException
         */
        public void UiEnterPinAsync(int x, int y, int timeout, char echo, int minPin, int maxPin, string message, PINEntryCompleteListener l)
        {
            UiEnterPinAsync(x, y, timeout, echo, minPin, maxPin, Encoding.UTF8.GetBytes(message), l);
        }

        /**
         * Enter PIN pad entry mode in asynchronous mode.
         * @param x left X coordinate.
         * @param y top Y coordinate.
         * @param timeout timeout in seconds.
         * @param echo echo character.
         * @param message information message - zero terminated string in UTF-8 or single byte charsets.
         * @param l PIN entry results listener.
         * @throws java.io.IOException
         */
        public void UiEnterPinAsync(int x, int y, int timeout, char echo, string message, PINEntryCompleteListener l)
        {
            UiEnterPinAsync(x, y, timeout, echo, Encoding.UTF8.GetBytes(message), l);
        }

        /**
         * Cancel PIN pad entry mode.
         * @throws IOException 
         */
        public void UiEnterPINCancel()
        {
            mEnterPinActive = false;
        }

        /**
         * Enters and verifies PIN using ICC card.
         * @param encrypted verify the entered PIN (true) or plain (false).
         * @return
         * @throws IOException 
         */
        public int UiVerifyPINOffline(bool encrypted)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0A);
            s.WriteByte((byte)(encrypted ? 0x01 : 0x00));
            byte[] data = ExecuteCmd(COMMAND_IO, s.ToArray());
            return ((data[0] & 0xFF) << 8) + (data[1] & 0xFF);
        }

        /**
         * Enters and verifies PIN for specified card number (only numeric mode is available)
         * @param mode (0 - PIN pad entry mode is activated, 1 - PIN entry mode starts immediately without numeric mode) 
         * @param format (0 active - ISO0 PIN format, 4 active - ISO1 PIN format, 13 active - ISO3 PIN format)
         * @param cardnumber for PIN Formats ISO0, ISO1 and ISO3 the card number is required
         * @param key 
         * @return encrypted PIN block
         * @throws IOException 
         */
        public byte[] UiVerifyPINOnline(int mode, int format, byte[] variant, int key, byte[] pan)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0A);
            s.WriteByte(0x02);
            s.WriteByte((byte)mode);
            s.WriteByte((byte)format);
            s.Write(variant, 0, variant.Length);
            s.WriteByte((byte)key);
            if (format == ISO1)
            {
                byte[] zerodefault = Encoding.UTF8.GetBytes("0000000000000");
                s.Write(zerodefault, 0, zerodefault.Length);
            } else if (pan != null)
            {
                s.Write(pan, 0, pan.Length);
            }
            return ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Fill screen with specified color.
         * @param color fill color.
         * @throws IOException
         */
        public void UiFillScreen(int color)
        {
            UiFillRectangle(0, 0, this.DisplayWidth, this.DisplayHeight, color);
        }

        /**
         * Fills the rectangle with specified color.
         * @param x top left X position.
         * @param y top left Y position.
         * @param width rectangle width.
         * @param height rectangle height.
         * @param color fill color.
         * @throws IOException
         */
        public void UiFillRectangle(int x, int y, int width, int height, int color)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0B);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)width);
            s.WriteByte((byte)height);
            s.WriteByte((byte)color);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Sets display contrast.
         * @param contrast new contrast value.
         * @throws IOException
         */
        public void UiSetContrast(int contrast)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0C);
            s.WriteByte((byte)contrast);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Puts a pixel of specified color at the specified position.
         * @param x X coordinate.
         * @param y Y coordinate.
         * @param color rectangle color.
         * @throws IOException
         */
        public void UiPutPixel(int x, int y, int color)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0D);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)color);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Displays an image on the specified position.
         * @param x X coordinate.
         * @param y Y coordinate.
         * @param width image width.
         * @param height image height.
         * @param argb image pixel data.
         * @throws IOException
         */
        public void UiDisplayImage(int x, int y, int width, int height, int[] argb)
        {
            MemoryStream s = new MemoryStream();
            byte[] data = new byte[(DisplayWidth * DisplayHeight + 7) / 8];
            int pos = 0;
            int pixel;
            int offset = -width;
            for (int row = 0, col; row < height; row++)
            {
                int b = row % 8;
                int mask = 1 << b;
                if (b == 0)
                {
                    offset += width;
                }
                for (col = 0; col < width; col++)
                {
                    pixel = argb[pos++];
                    if ((pixel & 0x00FFFFFF) == 0)
                    {
                        data[offset + col] |= (byte)mask;
                    }
                }
            }
            s.WriteByte(0x0E);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)width);
            s.WriteByte((byte)height);
            s.Write(data, 0, data.Length);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Loads image to be displayed on next operations.
         * @param x X coordinate.
         * @param y Y coordinate.
         * @param width image width.
         * @param height image height.
         * @param argb image pixel data.
         * @throws IOException
         */
        public void UiLoadLogo(int x, int y, int width, int height, int[] argb)
        {
            MemoryStream s = new MemoryStream();
            byte[] data = new byte[(DisplayWidth * DisplayHeight + 7) / 8];
            int pos = 0;
            int pixel;
            int offset = -width;

            for (int row = 0, col = 0; row < height; row++)
            {
                int b = row % 8;
                int mask = 1 << b;
                if (b == 0)
                {
                    offset += width;
                }
                for (col = 0; col < width; col++)
                {
                    pixel = argb[pos++];
                    if ((pixel & 0x00FFFFFF) == 0)
                    {
                        data[offset + col] |= (byte)mask;
                    }
                }
            }
            s.WriteByte(0x27);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)width);
            s.WriteByte((byte)height);
            s.Write(data, 0, data.Length);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /** 
	     * PIN Pad Animation 
	     * 0 - Insert card (static)
	     * 1 - Remove card (static)
	     * 2 - Busy (blinking)
	     * 3 - Drop card (continous)
	     * 4 - Insert smartcard (static)
	     * 5 - Insert magnetic card (static)
	     */
        public void UiStartAnimation(int x, int y, int animation, bool repeated)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x10);
            s.WriteByte(0x01);
            s.WriteByte((byte)animation);
            s.WriteByte((byte)x);
            s.WriteByte((byte)y);
            s.WriteByte((byte)(repeated ? 0x01 : 0x00));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public void UiStopAnimation(int animation)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x10);
            if (animation == ANIM_ALL)
            {
                s.WriteByte(0x03);
            }
            else
            {
                s.WriteByte(0x00);
            }
            s.WriteByte((byte)animation);
            s.WriteByte(0x00);
            s.WriteByte(0x00);
            s.WriteByte(0x00);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Sets caption for a hardware button where possible button values are 0, 1.
         * @param button button number.
         * @param caption button caption.
         * @throws IOException
         */
        public void UiSetButtonCaption(int button, byte[] caption)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x11);
            s.WriteByte((byte)button);
            s.Write(caption, 0, caption.Length);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Sets caption for a hardware button where possible button values are 0, 1.
         * @param button button number.
         * @param caption button caption.
         * @throws IOException
         */
        public void UiSetButtonCaption(int button, string caption)
        {
            UiSetButtonCaption(button, Encoding.UTF8.GetBytes(caption));
        }

        /** 
	     * 	If in the device was retrieved form ECR request for initialization of the screens, it can be initialized with the function below
	     */
        public void UiInitScreen()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x23);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * 
         * @param timeout gratuity screen waiting timeout.
         * @param decimalSeparator apply decimal separator.
         * @param maxValue maximum entered value.
         * @param defValue default value.
         * @return gratuity value
         * @throws IOException
         */
        public int UiEnterGratuity(int timeout, bool decimalSeparator, int maxValue, int defValue)
        {
            MemoryStream s = new MemoryStream();
            int timeoutSeconds = (timeout + 999) / 1000;
            s.WriteByte(0x25);
            s.WriteByte((byte)timeoutSeconds);
            s.WriteByte((byte)(decimalSeparator ? 1 : 0));
            s.WriteByte((byte)maxValue);
            s.WriteByte((byte)(maxValue >> 8));
            s.WriteByte((byte)(maxValue >> 16));
            s.WriteByte((byte)(maxValue >> 24));
            s.WriteByte((byte)(defValue));
            s.WriteByte((byte)(defValue >> 8));
            s.WriteByte((byte)(defValue >> 16));
            s.WriteByte((byte)(defValue >> 24));
            byte[] data = ExecuteCmd(COMMAND_IO, s.ToArray(), timeout + 500);
            return ((data[0] & 0xFF) + ((data[1] & 0xFF) << 8) + ((data[2] & 0xFF) << 16) + ((data[3] & 0xFF) << 24));
        }

        public void UiSetBgColor(int color)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x30);
            s.WriteByte(0x00);
            s.WriteByte((byte)((color >> 24) & 0xFF));
            s.WriteByte((byte)((color >> 16) & 0xFF));
            s.WriteByte((byte)((color >> 8) & 0xFF));
            s.WriteByte((byte)((color) & 0xFF));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public int UiGetBgColor()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x31);
            s.WriteByte(0x00);
            byte[] result = ExecuteCmd(COMMAND_IO, s.ToArray());
            int color = (result[0] << 24);
            color += (result[1] << 16);
            color += (result[2] << 8);
            color += (result[3]);
            return color;
        }

        public void UiSetFgColor(int color)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x30);
            s.WriteByte(0x01);
            s.WriteByte((byte)((color >> 24) & 0xFF));
            s.WriteByte((byte)((color >> 16) & 0xFF));
            s.WriteByte((byte)((color >> 8) & 0xFF));
            s.WriteByte((byte)((color) & 0xFF));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public delegate bool LoadImageProgressDelegate(int percents);

        public void UiLoadImage(int id, string name, int format, int width, int height, int[] data, LoadImageProgressDelegate progress)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x39);
            s.WriteByte(0x02);
            s.WriteByte((byte)id);

            byte[] nameBytes = Encoding.UTF8.GetBytes(name.PadRight(16).Substring(0, 16));
            s.Write(nameBytes, 0, nameBytes.Length);

            s.WriteByte((byte)format);
            s.WriteByte((byte)(format >> 8));
            s.WriteByte(0);
            s.WriteByte(0);
            s.WriteByte(0);
            s.WriteByte(0);
            s.WriteByte((byte)width);
            s.WriteByte((byte)(width >> 8));
            s.WriteByte((byte)height);
            s.WriteByte((byte)(height >> 8));

            ExecuteCmd(COMMAND_IO, s.ToArray());
            if (format == IMAGE_FORMAT_COLOR_565)
            {
                int pos = 0;
                int r, g, b;
                int pixel565;
                while (pos < data.Length)
                {
                    s = new MemoryStream();
                    s.WriteByte(0x39);
                    s.WriteByte(0x03);
                    do
                    {
                        r = (data[pos] >> 19) & 0x1F;
                        g = (data[pos] >> 10) & 0x3F;
                        b = (data[pos] >> 3) & 0x1F;
                        pixel565 = (r << 11) | (g << 5) | b;
                        s.WriteByte((byte)(pixel565 >> 8));
                        s.WriteByte((byte)pixel565);
                        pos++;
                    }
                    while (pos < data.Length && s.Length < 2000);
                    ExecuteCmd(COMMAND_IO, s.ToArray());
                    bool cancel = progress(100 * pos / data.Length);
                    if (cancel)
                    {
                        return;
                    }
                }
            }
            else
            {
                throw new ArgumentException("Invalid image format");
            }
            s = new MemoryStream();
            s.WriteByte(0x39);
            s.WriteByte(0x04);
            try
            {
                ExecuteCmd(COMMAND_IO, s.ToArray());
            }
            catch (PinpadException)
            {
                // ignore error if already complete
            }
        }

        public void UiLoadImage(int id, string name, int width, int height, byte[] data, LoadImageProgressDelegate progress)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x39);
            s.WriteByte(0x02);
            s.WriteByte((byte)id);

            byte[] nameBytes = Encoding.UTF8.GetBytes(name.PadRight(16).Substring(0, 16));
            s.Write(nameBytes, 0, nameBytes.Length);

            s.WriteByte(IMAGE_FORMAT_FILE);
            s.WriteByte(0);
            s.WriteByte((byte)width);
            s.WriteByte((byte)(width >> 8));
            s.WriteByte((byte)height);
            s.WriteByte((byte)(height >> 8));
            s.WriteByte((byte)data.Length);
            s.WriteByte((byte)(data.Length >> 8));
            s.WriteByte(0);
            s.WriteByte(0);

            ExecuteCmd(COMMAND_IO, s.ToArray());
            int pos = 0;
            int limit;
            while (pos < data.Length)
            {
                limit = Math.Min(data.Length - pos, 2000);
                s = new MemoryStream();
                s.WriteByte(0x39);
                s.WriteByte(0x03);
                s.Write(data, pos, limit);
                ExecuteCmd(COMMAND_IO, s.ToArray());
                bool cancel = progress(100 * pos / data.Length);
                if (cancel)
                {
                    return;
                }
                pos += limit;
            }
            s = new MemoryStream();
            s.WriteByte(0x39);
            s.WriteByte(0x04);
            try
            {
                ExecuteCmd(COMMAND_IO, s.ToArray());
            }
            catch (PinpadException)
            {
                // ignore error if already complete
            }
        }

        public void UiShowImage(int id, int x, int y)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x39);
            s.WriteByte(0x05);
            s.WriteByte((byte)id);
            s.WriteByte((byte)x);
            s.WriteByte((byte)(x >> 8));
            s.WriteByte((byte)y);
            s.WriteByte((byte)(y >> 8));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public int UiGetFgColor()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x31);
            s.WriteByte(0x01);
            byte[] result = ExecuteCmd(COMMAND_IO, s.ToArray());
            int color = (result[0] << 24);
            color += (result[1] << 16);
            color += (result[2] << 8);
            color += (result[3]);
            return color;
        }

        public void UiShowChoiceList(int timeout, string header, string[] items)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x37);
            s.WriteByte(0x01);
            s.WriteByte((byte)timeout);
            s.WriteByte((byte)(timeout >> 8));
            byte[] headerData = Encoding.UTF8.GetBytes(header);
            s.Write(headerData, 0, headerData.Length);
            s.WriteByte(0x0A);
            if (items.Length > 0)
            {
                byte[] itemData = Encoding.UTF8.GetBytes(items[0]);
                s.Write(itemData, 0, itemData.Length);
                for (int i = 1; i < items.Length; i++)
                {
                    s.WriteByte(0x0A);
                    itemData = Encoding.UTF8.GetBytes(items[i]);
                    s.Write(itemData, 0, itemData.Length);
                }
            }
            s.WriteByte(0x00);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public void UiDismissChoiceList()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x37);
            s.WriteByte(0x02);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /**
         * Returns an index of selected item for last choice list.
         * @return index of selected item for last choice list (0-indexed).
         * @throws IOException 
         */
        public int UiGetChoiceListSelectedItem()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x37);
            s.WriteByte(0x03);
            byte[] result = ExecuteCmd(COMMAND_IO, s.ToArray());
            return ((result[0] & 0xFF) | ((result[1] & 0xFF) << 8));
        }

        public void UiPromptStart(int lang, int prompt, int type, int maxLength, int defValue, int timeout)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x37);
            s.WriteByte(0x11);
            s.WriteByte((byte)lang);
            s.WriteByte((byte)prompt);
            s.WriteByte((byte)(type));
            s.WriteByte((byte)(type >> 8));
            s.WriteByte((byte)(type >> 16));
            s.WriteByte((byte)(type >> 24));
            s.WriteByte((byte)maxLength);
            s.WriteByte((byte)(defValue));
            s.WriteByte((byte)(defValue >> 8));
            s.WriteByte((byte)(defValue >> 16));
            s.WriteByte((byte)(defValue >> 24));
            s.WriteByte((byte)(timeout));
            s.WriteByte((byte)(timeout >> 8));
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public void UiPromptStop(int lang, int prompt, int type, int maxLength, int defValue, int timeout)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x37);
            s.WriteByte(0x12);
            ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        public byte[] UiPromptCheck()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x37);
            s.WriteByte(0x13);
            return ExecuteCmd(COMMAND_IO, s.ToArray());
        }

        /*********************************************************************************** 
         * System commands
         ***********************************************************************************/

        /**
         * Returns current date of RTC.
         * @return current date of RTC.
         * @throws IOException 
         */
        public DateTime SysGetDate()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            byte[] data = ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
            int year = (data[0] & 0xFF) + 2000;
            int month = (data[1] & 0xFF);
            int day = (data[2] & 0xFF);
            int hour = (data[3] & 0xFF);
            int min = (data[4] & 0xFF);
            int sec = (data[5] & 0xFF);
            return new DateTime(year, month, day, hour, min, sec);
        }

        /**
         * Sets RTC date.
         * @param date date to be set.
         * @throws IOException 
         */
        public void SysSetDate(DateTime date)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x02);
            s.WriteByte((byte)(date.Year - 2000));
            s.WriteByte((byte)date.Month);
            s.WriteByte((byte)date.Day);
            s.WriteByte((byte)date.Hour);
            s.WriteByte((byte)date.Minute);
            s.WriteByte((byte)date.Second);
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Produces a sound.
         * @param frequency frequency of the sound.
         * @param duration duration of the sound in milliseconds.
         * @param volume volume of the sound.
         * @throws IOException 
         */
        public void SysBeep(int frequency, int duration, int volume)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            s.WriteByte((byte)frequency);
            s.WriteByte((byte)(frequency >> 8));
            s.WriteByte((byte)duration);
            s.WriteByte((byte)(duration >> 8));
            s.WriteByte((byte)(volume / 2));
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Produces LED blinking according to specified pattern.
         * @param led LED id.
         * @param pattern array of LED states and delays.
         * @throws IOException 
         */
        public void SysLEDControl(int led, byte[] pattern)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            s.WriteByte(0x00);
            s.WriteByte((byte)led);
            s.Write(pattern, 0, pattern.Length);
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Shows/Hides device's status bar.
         * @param enable <code>true</code> to show status bar, <code>false</code> to hide status bar.
         * @throws IOException 
         */
        public void SysStatusLine(bool enable)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x05);
            s.WriteByte((byte)(enable ? 0x01 : 0x00));
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Produces sound by note and tune.
         * @param notes array of notes.
         * @throws IOException 
         */
        public void SysMelody(byte[] notes)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x06);
            s.Write(notes, 0, notes.Length);
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Erases flash memory page by specified address.
         * @param address address of the flash memory page to be erased.
         * @throws IOException 
         */
        public void SysEraseFlashPage(int address)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x07);
            s.WriteByte((byte)address);
            s.WriteByte((byte)(address >> 8));
            s.WriteByte((byte)(address >> 16));
            s.WriteByte((byte)(address >> 24));
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Writes flash memory page with specified data by certain address. 
         * Memory page should be erased before written.
         * @param address memory page address.
         * @param data memory page data.
         * @throws IOException 
         */
        public void SysWriteFlashPage(int address, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x08);
            s.WriteByte((byte)address);
            s.WriteByte((byte)(address >> 8));
            s.WriteByte((byte)(address >> 16));
            s.WriteByte((byte)(address >> 24));
            s.WriteByte(0x00);
            s.Write(data, 0, data.Length);
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Returns device information for this pinpad.
         * @return device information.
         * @throws IOException
         */
        public DeviceInfo SysGetDeviceInfo()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x09);
            byte[] result = ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
            return DeviceInfo.Parse(result);
        }

        /**
         * Returns hardware configuration details for this pinpad.
         * @return hardware configuration details.
         * @throws PinpadException If the operation fails for some reason.
         * @throws IOException If the functionality is not supported.
         */
        public HardwareInfo SysGetHardwareInfo()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0A);
            byte[] result = ExecuteCmd(COMMAND_SYSTEM, s.ToArray());

            int batteryPercentage = result[0] & 0xFF;
            bool batteryLow = (result[1] & 0x01) > 0;
            bool batteryCharging = (result[1] & 0x02) > 0;
            bool powerConnected = (result[1] & 0x04) > 0;
            bool tampered = (result[1] & 0x08) > 0;
            int temperature = result[2] & 0xFF;

            return new HardwareInfo(batteryPercentage, batteryLow, batteryCharging, powerConnected, tampered, temperature);
        }

        /**
         * Turns off pinpad device.
         * @throws IOException 
         */
        public void SysTurnOff()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0B);
            WritePacket(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Restarts pinpad device.
         * @throws IOException 
         */
        public void SysRestart()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0C);
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Writes firmware.
         * @param firmware firmware raw data.
         * @throws IOException 
         */
        public void SysUpdateFirmware(byte[] firmware)
        {
            byte[] packet = new byte[1 + 256];
            ExecuteCmd(COMMAND_SYSTEM, new byte[] { 0x0D });
            for (int pos = 0; pos < firmware.Length; pos += 256)
            {
                packet[0] = 0x0E;
                Array.Copy(firmware, pos, packet, 1, Math.Min(256, firmware.Length - pos));
                ExecuteCmd(COMMAND_SYSTEM, packet);
            }
            ExecuteCmd(COMMAND_SYSTEM, new byte[] { 0x0F });
        }

        /**
         * The specified events are enabled to be forwarded.
         * @param mask events to be enabled.
         * @throws IOException 
         */
        public void SysEnableEvents(int mask)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x10);
            s.WriteByte((byte)mask);
            s.WriteByte((byte)(mask >> 8));
            s.WriteByte((byte)(mask >> 16));
            s.WriteByte((byte)(mask >> 24));
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /**
         * Returns the internal boot counter.
         * @return boot counter.
         * @throws IOException 
         */
        public int SysGetCounter()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1D);
            byte[] result = ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
            int counter = (result[3] << 24);
            counter += (result[2] << 16);
            counter += (result[1] << 8);
            counter += (result[0]);
            return counter;
        }

        /**
         * Restarts pinpad device.
         * @throws IOException 
         */
        public void SysRestart(int delay)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1E);
            s.WriteByte((byte)delay);
            s.WriteByte((byte)(delay >> 8));
            s.WriteByte((byte)(delay >> 16));
            s.WriteByte((byte)(delay >> 24));
            ExecuteCmd(COMMAND_SYSTEM, s.ToArray());
        }

        /*********************************************************************************** 
         * EMV (contact) functions
         ***********************************************************************************/

        private byte[] ExecuteEmvCmd(byte[] data)
        {
            byte[] res = ExecuteCmd(COMMAND_EMV2, data);
            if (res.Length < 2)
            {
                throw new PinpadException(ERROR_GENERAL);
            }
            mEMVLastStatus = (res[0] & 0xFF) + ((res[1] & 0xFF) << 8);
            byte[] result = new byte[res.Length - 2];
            Array.Copy(res, 2, result, 0, result.Length);
            return result;
        }

        /**
         * Returns the last command status.
         * @return the last command status.
         */
        public int EmvGetLastStatus()
        {
            return mEMVLastStatus;
        }

        /**
         * Loads EMV Kernel. This must be the first command called to EMV Kernel before any other command.
         * @throws IOException
         */
        public void EmvInit()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Unloads EMV Kernel.
         * @throws IOException
         */
        public void EmvDeinitialise()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x02);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Retrieves EMV Kernel version.
         * @return EMV Kernel version.
         * @throws IOException
         */
        public EMVKernelInfo EmvGetVersion()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            byte[] data = ExecuteEmvCmd(s.ToArray());
            if (mEMVLastStatus != EMVStatusCodes.EMV_SUCCESS)
            {
                return null;
            }
            if (data.Length < 14)
            {
                return null;
            }
            string versionName = Encoding.UTF8.GetString(data, 0, 4);
            string versionType = Encoding.UTF8.GetString(data, 5, 2);
            int day = Int32.Parse(Encoding.UTF8.GetString(data, 8, 2));
            int month = Int32.Parse(Encoding.UTF8.GetString(data, 10, 2));
            int year = Int32.Parse(Encoding.UTF8.GetString(data, 12, 2));
            DateTime versionDate = new DateTime(2000 + year, month, day);
            return new EMVKernelInfo(versionName, versionType, versionDate);
        }

        /**
         * ATR Validation check, this must be the second command sent to EMV Kernel after load Kernel.
         * @param warmReset   Type of reset - normal/warm
         * @param atr         ATR from terminal
         * @throws IOException
         */
        public void EmvATRValidation(bool warmReset, byte[] atr)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            s.WriteByte((byte)(warmReset ? 0x01 : 0x00));
            s.Write(atr, 0, atr.Length);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Load list of Applications
         * If populate list with 1 and more applications - single application flow.
         * @param method
         * @param includeBlocked
         * @param applications
         * @throws IOException
         */
        public void EmvLoadAppList(int method, bool includeBlocked, EMVApplication[] applications)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x05);
            s.WriteByte((byte)method);
            s.WriteByte((byte)(includeBlocked ? 0x01 : 0x00));
            s.WriteByte((byte)applications.Length);
            for (int i = 0; i < applications.Length; i++)
            {
                EMVApplication a = applications[i];
                s.WriteByte((byte)a.AID.Length);
                s.Write(a.AID, 0, a.AID.Length);
                s.WriteByte((byte)a.MatchCriteria);
                s.Write(a.Label, 0, a.Label.Length);
                s.WriteByte(0x00); /* virtual end of string */
            }
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Retrieves a list of common applications.
         * @return a list of common application
         * @throws IOException
         */
        public EMVCommonApplications EmvGetCommonAppList()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x06);
            byte[] data = ExecuteEmvCmd(s.ToArray());
            if (mEMVLastStatus != EMVStatusCodes.EMV_LIST_AVAILABLE && mEMVLastStatus != EMVStatusCodes.EMV_APPLICATION_AVAILABLE)
            {
                return null;
            }
            if (data.Length < 2)
            {
                return null;
            }
            bool selectionRequired = data[0] != 0;
            List<EMVApplication> appList = new List<EMVApplication>();
            int pos = 2;
            while (pos + 2 < data.Length)
            {
                int aidLen, labelLen;
                byte[] aid, label;
                aidLen = data[pos] & 0xFF;
                pos++;
                aid = new byte[aidLen];
                Array.Copy(data, pos, aid, 0, aidLen);
                pos += aidLen;
                labelLen = data[pos] & 0xFF;
                pos++;
                label = new byte[labelLen];
                Array.Copy(data, pos, label, 0, labelLen);
                pos += labelLen;
                EMVApplication a = new EMVApplication(aid, label, 0);
                appList.Add(a);
            }
            EMVApplication[] appArr = appList.ToArray();
            return new EMVCommonApplications(selectionRequired, appArr);
        }

        /**
         * Executes Initial Application Processing (IAP) and read application data (RAD) from selected AID.
         * This always must be called after App selection before next commands.
         * @param aid
         * @throws IOException
         */
        public void EmvInitialAppProcessing(byte[] aid)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x07);
            s.Write(aid, 0, aid.Length);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Reads the application data for the specified tags.
         * @param tags
         * @throws IOException
         */
        public void EmvReadAppData(int[] tags)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x08);
            s.WriteByte(0x00);
            for (int i = 0; i < tags.Length; i++)
            {
                int tag = tags[i];
                s.WriteByte((byte)tag);
                s.WriteByte((byte)(tag >> 8));
            }
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Executes Offline Data Authentication.
         * @param checkAmount To determine whether the application will floor limit check the current transaction amount (true/false)
         * @throws IOException
         */
        public void EmvAuthentication(bool checkAmount)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x09);
            s.WriteByte((byte)(checkAmount ? 0x01 : 0x00));
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Executes EMV Process Restrictions.
         * @throws IOException
         */
        public void EmvProcessRestrictions()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0A);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Executes Terminal Risk Management.
         * @param forceProcessing to specify whether the terminal will force online processing. (this should normally be false)
         * @throws IOException
         */
        public void EmvTerminalRisk(bool forceProcessing)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0B);
            s.WriteByte((byte)(forceProcessing ? 0x01 : 0x00));
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Executes authentication method.
         * @throws IOException
         */
        public void EmvGetAuthenticationMethod()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0C);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Sets authentication result.
         * @throws IOException
         */
        public void EmvSetAuthenticationResult(int authResult)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0D);
            s.WriteByte((byte)authResult);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Performs verify PIN offline with ICC card.
         * @throws IOException
         */
        public void EmvVerifyPinOffline()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0E);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Generates the Application Cryptogram based on the information on the card
         * @param type
         * @param risk
         * @throws IOException
         */
        public void EmvGenerateCertificate(int type, int risk)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x0F);
            s.WriteByte((byte)type);
            s.WriteByte((byte)risk);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Based on terminal action analysis, this procedure will decide the next subprocedure to processing
         * @throws IOException
         */
        public void EmvMakeTransactionDecision()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x10);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Make default decision.
         * @throws IOException
         */
        public void EmvMakeDefaultDecision()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x11);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * EMV Issuer Authentication
         * @throws IOException
         */
        public void EmvAuthenticateIssuer()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x12);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Executes script processing.
         * @param script
         * @throws IOException
         */
        public void EmvScriptProcessing(int script)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x13);
            s.WriteByte((byte)script);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Switch ON (or OFF) TVR bit (Terminal Verification Results) value in kernel so it will be sent to the ICC card and submitted to the host. Bit manipulation can be done while the card is inserted.
         * @param byteIndex
         * @param bitIndex
         * @param set to perform set or reset of the bit.
         * @throws IOException
         */
        public void EmvUpdateTVR(int byteIndex, int bitIndex, bool set)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x14);
            s.WriteByte((byte)byteIndex);
            s.WriteByte((byte)bitIndex);
            s.WriteByte((byte)(set ? 0x01 : 0x00));
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Switch ON (or OFF) TSI bit (Transaction Status Information) in kernel so it will be sent to the ICC card and submitted to the host. Bit manipulation can be done while the card is inserted.
         * @param byteIndex
         * @param bitIndex
         * @param set to perform set or reset of the bit.
         * @throws IOException
         */
        public void EmvUpdateTSI(int byteIndex, int bitIndex, bool set)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x15);
            s.WriteByte((byte)byteIndex);
            s.WriteByte((byte)bitIndex);
            s.WriteByte((byte)(set ? 0x01 : 0x00));
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Check the state of TVR bit.
         * @param byteIndex
         * @param bitIndex
         * @throws IOException
         */
        public void EmvCheckTVR(int byteIndex, int bitIndex)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x16);
            s.WriteByte((byte)byteIndex);
            s.WriteByte((byte)bitIndex);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Check the state of TSI bit.
         * @param byteIndex
         * @param bitIndex
         * @throws IOException
         */
        public void EmvCheckTSI(int byteIndex, int bitIndex)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x17);
            s.WriteByte((byte)byteIndex);
            s.WriteByte((byte)bitIndex);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Store public key associated with a RID for offline transaction.
         * @param rid
         * @param index
         * @param method
         * @param algorithm
         * @param module
         * @param exponent
         * @throws IOException
         */
        public void EmvLoadPublicKey(int rid, int index, int method, int algorithm, byte[] module, byte[] exponent)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x18);
            s.WriteByte((byte)rid);
            s.WriteByte((byte)index);
            s.WriteByte((byte)method);
            s.WriteByte((byte)algorithm);
            s.WriteByte((byte)module.Length);
            s.Write(module, 0, module.Length);
            s.WriteByte((byte)exponent.Length);
            s.Write(exponent, 0, exponent.Length);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Delete a public key associated with a RID.
         * @param rid
         * @param caIndex
         * @throws IOException
         */
        public void EmvRemovePublicKey(int rid, int caIndex)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x19);
            s.WriteByte((byte)rid);
            s.WriteByte((byte)caIndex);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Set data for specified tag as binary data.
         * @param tag
         * @param data
         * @throws IOException
         */
        public void EmvSetDataAsBinary(int tag, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1A);
            s.WriteByte((byte)tag);
            s.WriteByte((byte)(tag >> 8));
            s.Write(data, 0, data.Length);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Set data for specified tag as string data.
         * @param tag
         * @param data
         * @throws IOException
         */
        public void EmvSetDataAsString(int tag, byte[] data)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1B);
            s.WriteByte((byte)tag);
            s.WriteByte((byte)(tag >> 8));
            s.Write(data, 0, data.Length);
            s.WriteByte(0x00); // terminated by zero-length string
            ExecuteEmvCmd(s.ToArray());
        }
        /**
         * Set data for specified tag as string data.
         * @param tag
         * @param data
         * @throws IOException
         */
        public void EmvSetDataAsString(int tag, string data)
        {
            EmvSetDataAsString(tag, Encoding.UTF8.GetBytes(data));
        }
        
        /**
         * Fetch binary value of each tag that has been configured in kernel's TLV database.
         * @param tag
         * @return
         * @throws IOException
         */
        public byte[] EmvGetDataAsBinary(int tag)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1C);
            s.WriteByte((byte)tag);
            s.WriteByte((byte)(tag >> 8));
            byte[] result = ExecuteEmvCmd(s.ToArray());
            if (mEMVLastStatus != EMVStatusCodes.EMV_SUCCESS)
            {
                return null;
            }
            return result;
        }

        /**
         * Fetch string value of each tag that has been configured in kernel's TLV database.
         * @param tag
         * @return
         * @throws IOException
         */
        public string EmvGetDataAsString(int tag)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1D);
            s.WriteByte((byte)tag);
            s.WriteByte((byte)(tag >> 8));
            byte[] result = ExecuteEmvCmd(s.ToArray());
            if (mEMVLastStatus != EMVStatusCodes.EMV_SUCCESS)
            {
                return null;
            }
            return Encoding.UTF8.GetString(result, 0, result.Length);
        }

        /**
         * Fetch the type of tag and length for a specified tag.
         * @param tag
         * @return
         * @throws IOException
         */
        public EMVTagDetails EmvGetDataDetails(int tag)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1E);
            s.WriteByte((byte)tag);
            s.WriteByte((byte)(tag >> 8));
            byte[] result = ExecuteEmvCmd(s.ToArray());
            if (mEMVLastStatus != EMVStatusCodes.EMV_SUCCESS)
            {
                return null;
            }
            if (result.Length < 6)
            {
                return null;
            }
            int type = result[0] & 0xFF;
            int minLen = (result[2] & 0xFF) + ((result[3] & 0xFF) << 8);
            int maxLen = (result[4] & 0xFF) + ((result[5] & 0xFF) << 8);
            return new EMVTagDetails(type, minLen, maxLen);
        }

        /**
         * Authentication bypass mode.
         * @param mode
         * @throws IOException
         */
        public void EmvSetBypassMode(int mode)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x1F);
            s.WriteByte((byte)mode);
            ExecuteEmvCmd(s.ToArray());
        }

        /**
         * Store set of tags and values that will be returned within the TagList parameter during a call to EMVGetTags.
         * @param TLVList
         * @throws IOException
         */
        public void EmvSetTags(byte[] TLVList)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x80);
            s.Write(TLVList, 0, TLVList.Length);
            ExecuteEmvCmd(s.ToArray());
        }

        //Function to retrieve the value of any tags
        public byte[] EmvGetTags(byte[] tagList)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x81);
            s.Write(tagList, 0, tagList.Length);
            return ExecuteEmvCmd(s.ToArray());
        }

        //Function to retrieve the value of any tags
        public byte[] EmvGetTags3DESCBC(int keyId, int id, byte[] tagList)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x82);
            s.WriteByte((byte)keyId);
            s.WriteByte((byte)(id >> 24));
            s.WriteByte((byte)(id >> 16));
            s.WriteByte((byte)(id >> 8));
            s.WriteByte((byte)(id));
            s.Write(tagList, 0, tagList.Length);
            return ExecuteEmvCmd(s.ToArray());
        }

        /*********************************************************************************** 
         * Barcode commands
         ***********************************************************************************/

        /**
         * Enables barcode reading procedure. 
         * @throws IOException
         */
        public void BarStart()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            ExecuteCmd(COMMAND_BARCODE, s.ToArray());
        }

        /**
         * Forces the barcode to be scanned.
         * @throws IOException
         */
        public void BarPull()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x02);
            ExecuteCmd(COMMAND_BARCODE, s.ToArray());
        }

        /**
         * Returns loaded barcode data.
         * @return loaded barcode data.
         * @throws IOException
         */
        public Barcode BarGetBarcodeData()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            byte[] result = ExecuteCmd(COMMAND_BARCODE, s.ToArray());
            return Barcode.Parse(result);
        }

        /**
         * Disables barcode reading.
         * @throws IOException
         */
        public void BarStop()
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            ExecuteCmd(COMMAND_BARCODE, s.ToArray());
        }

        /*********************************************************************************** 
         * 2nd Generation Contactless (non-blocking) functions
         ***********************************************************************************/

        private byte[] Emv2Transmit(int command, byte[] input)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte((byte)command);
            s.WriteByte(0x00);
            s.Write(input, 0, input.Length);
            byte[] res = ExecuteCmd(0x3E, s.ToArray());
            byte[] result = new byte[res.Length - 2];
            Array.Copy(res, 2, result, 0, result.Length);
            return result;
        }
                
        /**
         * Loads an EMV Kernel configuration, which provides a full description of the various terminal configurations and kernel parameters for a supported interface.
         * @param type data type as {@link EMV2.CONFIG_CHIP}, {@link EMV2.CONFIG_CONTACTLESS}, {@link EMV2.CONFIG_CHIP_CA_KEYS}, {@link EMV2.CONFIG_CL_CA_KEYS}, {@link EMV2.CONFIG_PARAMS}.
         * @param data configuration data.
         * @throws IOException
         */
        public void Emv2LoadConfiguration(int type, byte[] data)
        {
            byte[] buf = new byte[5]; // F1[B] [L1][L1][L1][L1]
            buf[0] = (byte) type;
            buf[1] = (byte)(data.Length >> 24);
            buf[2] = (byte)(data.Length >> 16);
            buf[3] = (byte)(data.Length >> 8);
            buf[4] = (byte)data.Length;
            Emv2Transmit(0x51, buf);
            int pos = 0;
            while (pos < data.Length)
            {
                int len = Math.Min(data.Length - pos, 256);
                buf = new byte[len];
                Array.Copy(data, pos, buf, 0, buf.Length);
                Emv2Transmit(0x52, buf);
                pos += len;
            }
            Emv2Transmit(0x53, new byte[0]);
        }

        /**
         * Loads EMV Kernel configuration for Combined (Chip + Contactless) interface.
         * @param data configuration data.
         * @throws IOException
         */
        public void Emv2LoadConfiguration(byte[] data)
        {
            Emv2LoadConfiguration(EMV2_CONFIG_CONTACTLESS, data);
        }

        /**
         * Loads EMV Kernel configuration for Contactless interface.
         * @param data configuration data.
         * @throws IOException
         */
        public void Emv2LoadContactlessConfiguration(byte[] data)
        {
            Emv2LoadConfiguration(EMV2_CONFIG_CONTACTLESS, data);
        }

        /**
         * Loads EMV Kernel configuration for Contact interface.
         * @param data configuration data.
         * @throws IOException
         */
        public void Emv2LoadContactConfiguration(byte[] data)
        {
            Emv2LoadConfiguration(EMV2_CONFIG_CHIP, data);
        }

        /**
         * Loads EMV Kernel CA public keys for Contactless interface.
         * @param data configuration data.
         * @throws IOException
         */
        public void Emv2LoadContactlessCAPK(byte[] data)
        {
            Emv2LoadConfiguration(EMV2_CONFIG_CL_CA_KEYS, data);
        }

        /**
         * Loads EMV Kernel CA public keys for Contact interface.
         * @param data configuration data.
         * @throws IOException
         */
        public void Emv2LoadContactCAPK(byte[] data)
        {
            Emv2LoadConfiguration(EMV2_CONFIG_CHIP_CA_KEYS, data);
        }

        /**
         * Loads extra EMV Kernel parameters.
         * @param data configuration data.
         * @throws IOException
         */
        public void Emv2LoadConfigurationParams(byte[] data)
        {
            Emv2LoadConfiguration(EMV2_CONFIG_PARAMS, data);
        }

        /**
         * Returns a collection of kernel configurations, identifying all supported interfaces of the EMV kernel.
         * @return kernel configuration information.
         * @throws IOException
         */
        public EMV2Info Emv2GetInfo()
        {
            byte[] result = Emv2Transmit(0x02, new byte[0]);
            return new EMV2Info(result);
        }

        /**
         * Initiates a non-blocking EMV transaction and determines the type of interface that terminal will support.
         * @param interfaces bitmask of unblocked interfaces, as EMV2_INTERFACE_CONTACT, EMV2_INTERFACE_CONTACTLESS, 
         *  EMV2_INTERFACE_MAGNETIC, EMV2_INTERFACE_MANUAL (values may be ORed).
         * @param flags of the transaction (reserved).
         * @param data reserved.
         * @param timeout reserved.
         * @throws IOException
         */
        public void Emv2StartTransaction(int interfaces, int flags, byte[] data, int timeout)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte((byte)interfaces);
            s.WriteByte((byte)timeout);
            s.Write(data, 0, data.Length);
            Emv2Transmit(0x03, s.ToArray());
        }

        /**
         * This is called in response of a call and collection of tags from OnOnlineAuthorisationRequest.
         * @param tags contains all online tags in simple TLV format or a zero-length array if none.
         * @throws IOException
         */
        public void Emv2SetOnlineResult(byte[] tags)
        {
            Emv2Transmit(0x04, tags);
        }

        /**
         * Cancels the transaction being actively processed.
         * @throws IOException
         */
        public void Emv2CancelTransaction()
        {
            Emv2Transmit(0x05, new byte[0]);
        }

        /**
         * Initialises the Contactless EMV Framework and performs any required device setup.
         * @throws IOException
         */
        public void Emv2Initialize()
        {
            Emv2Transmit(0x61, new byte[0]);
        }

        /**
         * Uninitialises the Contactless EMV Framework and destroys any supporting operational objects.
         * @throws IOException
         */
        public void Emv2Deinitialise()
        {
            Emv2Transmit(0x62, new byte[0]);
        }

        /**
         * Returns the encrypted track data of mag stripe.
         * @param format output format.
         * @param keyID DUKPT key id to use for encryption, 0 for keys loaded vie "Emv2LoadMagstripeKey".
         * @return encrypted data in Simple TLV format: track1 = DF07, track2 = DF06.
         * @throws IOException
         */
        public byte[] Emv2GetTrackData(int format, int keyID)
        {
            BerTlv tlvFormat = new BerTlv(0xC1, new byte[] {
                (byte)(format >> 24), (byte)(format >> 16), (byte)(format >> 8), (byte)format
            });
            BerTlv tlvKeyID = new BerTlv(0xC2, new byte[] {
                (byte)(keyID >> 24), (byte)(keyID >> 16), (byte)(keyID >> 8), (byte)keyID
            });
            MemoryStream s = new MemoryStream();
            byte[] data = tlvFormat.ToByteArray();
            s.Write(data, 0, data.Length);
            data = tlvKeyID.ToByteArray();
            s.Write(data, 0, data.Length);
            return Emv2Transmit(0x06, s.ToArray());
        }

        /**
         * Returns enciphered tags value using specified algorithm.
         * @param tags tags in compound TLV format (the packet identifier is ignored).
         * @param format algorithm.
         * @param keyType key encryption type.
         * @param keyIndex key encryption index.
         * @param packetID unique packet identifier.
         * @return encrypted data the in Simple TLV format: encrypted data = DF12, key serial number = DF13.
         * @throws IOException
         */
        public byte[] Еmv2GetTagsEncrypted(byte[] tags, int format, int keyType, int keyIndex, int packetID)
        {
            int key = (keyType << 10) | keyIndex;
            BerTlv tlvFormat = new BerTlv(0xC1, new byte[] { (byte)(format >> 24), (byte)(format >> 16), (byte)(format >> 8), (byte)format });
            BerTlv tlvKeyID = new BerTlv(0xC2, new byte[] { (byte)(key >> 24), (byte)(key >> 16), (byte)(key >> 8), (byte)key });
            BerTlv tlvTagsList = new BerTlv(0xC3, tags);
            BerTlv tlvPacketId = new BerTlv(0xC4, new byte[] { (byte)(packetID >> 24), (byte)(packetID >> 16), (byte)(packetID >> 8), (byte)packetID });
            MemoryStream s = new MemoryStream();
            byte[] data = tlvFormat.ToByteArray();
            s.Write(data, 0, data.Length);
            data = tlvKeyID.ToByteArray();
            s.Write(data, 0, data.Length);            
            data = tlvTagsList.ToByteArray();
            s.Write(data, 0, data.Length);
            data = tlvPacketId.ToByteArray();
            s.Write(data, 0, data.Length);
            return Emv2Transmit(0x07, s.ToArray());
        }

        /**
         * Returns values of tags in compound plain TLV format.
         * @param tags tags in compound TLV format.
         * @return compound plain TLV format.
         * @throws IOException
         */
        public byte[] Emv2GetTagsPlain(byte[] tags)
        {
            BerTlv tlvTagsList = new BerTlv(0xC3, tags);
            return Emv2Transmit(0x08, tlvTagsList.ToByteArray());
        }

        /*********************************************************************************** 
         * RFID functions
         ***********************************************************************************/

        public byte[] RfidTransmit(byte[] data)
        {
            return ExecuteCmd(0x39, data);
        }

        private class RfidInputStream : IInputStream
        {
            private Pinpad mPinpad;

            public RfidInputStream(Pinpad pinpad)
            {
                mPinpad = pinpad;
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                if (mPinpad.mLastError != null)
                {
                    return -1;
                }
                int len;
                lock (mPinpad.mRfIdBuffer)
                {
                    len = Math.Min(mPinpad.mRfIdBuffer.Count, count);
                    for(int i = 0; i < len; i++)
                    {
                        buffer[offset++] = mPinpad.mRfIdBuffer[i];
                    }
                    mPinpad.mRfIdBuffer.RemoveRange(0, len);
                }
                return len;
            }
        }

        private class RfidOutputStream : IOutputStream
        {
            private Pinpad mPinpad;
            public RfidOutputStream(Pinpad pinpad)
            {
                mPinpad = pinpad;
            }

            public int Write(byte[] buffer, int offset, int count)
            {
                byte[] data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                byte[] res;
                try
                {
                    res = mPinpad.RfidTransmit(data);
                }
                catch (IOException)
                {
                    return -1;
                }
                lock (mPinpad.mRfIdBuffer)
                {
                    mPinpad.mRfIdBuffer.AddRange(res);
                }
                return count;
            }
        }

        public RC663 GetRfid(int supportedCards)
        {
            mRfIdBuffer = new List<byte>();
            SetRfStateChage(new RfStateChangedImpl(this));
            return new RC663(new RfidInputStream(this), new RfidOutputStream(this), supportedCards);
        }

        private class RfStateChangedImpl : Pinpad.RfStateChangedListener
        {
            private Pinpad mPinpad;

            public RfStateChangedImpl(Pinpad pinpad)
            {
                this.mPinpad = pinpad;
            }

            public void OnRfStateChanged(byte[] data)
            {
                if (mPinpad.mRfIdBuffer == null)
                {
                    return;
                }
                lock (mPinpad.mRfIdBuffer)
                {
                    mPinpad.mRfIdBuffer.AddRange(data);
                }
            }
        }


        /**
         * 
         * @param argb
         * @param width
         * @param height
         */
        private static void ConvertARGBToGrayscale(int[] argb, int width, int height)
        {
            int pixelCount = width * height;
            for (int i = 0; i < pixelCount; i++)
            {
                int red = (argb[i] >> 16) & 0xFF;
                int green = (argb[i] >> 8) & 0xFF;
                int blue = argb[i] & 0xFF;
                int grey = ((red * 19) + (green * 38) + (blue * 7)) / 64 & 0xFF;
                argb[i] = grey;
            }
        }

        /** 
	     * @param grayscale
	     * @param width
	     * @param height
	     */
        private static void DitherImageByFloydSteinberg(int[] grayscale, int width, int height)
        {
            int pixel, error, shiftedVal;

            int boundsX = width - 1;
            int boundsY = height - 1;
            int[] dither = new int[] { 3, 5, 1 };
            for (int y = 0, ptr = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixel = grayscale[ptr];
                    if (pixel < 128)
                    {
                        grayscale[ptr] = 0;
                        error = pixel;
                    }
                    else
                    {
                        grayscale[ptr] = 0xFF;
                        error = pixel - 0xFF;
                    }
                    // Raster direction = Left to Right
                    if (x != boundsX)
                    {
                        shiftedVal = grayscale[ptr + 1] + ((error * 7) / 16);
                        shiftedVal = shiftedVal < 0 ? 0 : (shiftedVal > 255 ? 255 : shiftedVal);
                        grayscale[ptr + 1] = shiftedVal;
                    }
                    // Next row
                    if (y != boundsY)
                    {
                        for (int i = -1, k = 0; i <= 1; i++, k++)
                        {
                            if ((x + i >= 0) && (x + i < width))
                            {
                                shiftedVal = grayscale[ptr + width + i] + ((error * dither[k]) / 16);
                                shiftedVal = shiftedVal < 0 ? 0 : (shiftedVal > 255 ? 255 : shiftedVal);
                                grayscale[ptr + width + i] = shiftedVal;
                            }
                        }
                    }
                    ptr++;
                }
            }
        }

        /*********************************************************************************** 
         * Printer commands
         ***********************************************************************************/

        public void PrnInit(bool on)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x01);
            s.WriteByte((byte)(on ? 0x01 : 0x00));
            ExecuteCmd(0x42, s.ToArray());
        }

        /**
         * Prints the specified text.
         * @param text the text to be printed.
         * @throws java.io.IOException
         */
        public void PrnPrintText(string text)
        {
            PrnPrintText(Encoding.UTF8.GetBytes(text));
        }

        /**
         * Prints the specified text.
         * @param data the text to be printed.
         * @throws java.io.IOException
         */
        public void PrnPrintText(byte[] data)
        {
            int start = 0;
            int end = 0;
            int lineCount = 0;
            while (end < data.Length)
            {
                if (data[end] == '\n')
                {
                    lineCount++;
                }
                end++;
                if ((end - start) >= 200 || end >= data.Length || lineCount == 10)
                {
                    MemoryStream s = new MemoryStream();
                    s.WriteByte(0x02);
                    s.Write(data, start, end - start);
                    s.WriteByte(0x00);
                    ExecuteCmd(0x42, s.ToArray());
                    lineCount = 0;
                    start = end;
                }
            }
        }

        private void PrnPrintImageBuf(int x, int width, int height, byte[] data, int length)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x03);
            s.WriteByte((byte)x);
            s.WriteByte((byte)(x >> 8));
            s.WriteByte((byte)width);
            s.WriteByte((byte)(width >> 8));
            s.WriteByte((byte)height);
            s.WriteByte((byte)(height >> 8));
            s.Write(data, 0, length);
            ExecuteCmd(0x42, s.ToArray());
        }
        
        /**
         * Prints flat pixel image data on printer device.
         * If image width exceeds printer's dots the image is cut.
         * If image height exceeds printer's dots the process is repeated.
         * @param argb image pixel data.
         * @param x absolute X coordinate.
         * @param y absolute Y coordinate.
         * @param width image width.
         * @param height image height.
         * @param dither .
         * @throws IOException
         */
        public void PrnPrintImage(int[] argb, int x, int y, int width, int height, bool dither)
        {
            if (argb == null)
            {
                throw new NullReferenceException("The argb is null");
            }
            if (x < 0 || y < 0)
            {
                throw new ArgumentException("The position of image is illegal");
            }
            if (width < 1 || height < 1)
            {
                throw new ArgumentException("The size of image is illegal");
            }
            int dotCount = PrnGetParam(1);
            int resWidth = Math.Min(width, dotCount - x);
            int bufWidth = (resWidth + 7) / 8;
            int rowsPerPage = 200 / bufWidth;
            byte[] data = new byte[bufWidth * rowsPerPage];
            int pos, y0;
            ConvertARGBToGrayscale(argb, width, height);
            if (dither)
            {
                DitherImageByFloydSteinberg(argb, width, height);
            }
            for (pos = 0; pos < y; pos += rowsPerPage)
            {
                y0 = Math.Min(y - pos, rowsPerPage);
                PrnPrintImageBuf(x, resWidth, y0, data, y0 * bufWidth);
            }
            for (pos = 0; pos < height; )
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = 0x00;
                }
                y0 = Math.Min(height - pos, rowsPerPage);
                for (int row = 0; row < y0; row++)
                {
                    for (int col = 0; col < resWidth; col++)
                    {
                        int bit = argb[pos * width + col] < 128 ? 0x01 : 0x00;
                        data[row * bufWidth + col / 8] |= (byte)(bit << (7 - (col % 8)));
                    }
                    pos++;
                }
                PrnPrintImageBuf(x, resWidth, y0, data, y0 * bufWidth);
            }
        }

        /**
         * This function uses buffered image if it's supported.
         * Prints flat pixel image data on printer device.
         * If image width exceeds printer's dots the image is cut.
         * If image height exceeds printer's dots the process isn't completed.
         * @param argb image pixel data.
         * @param x absolute X coordinate.
         * @param y absolute Y coordinate.
         * @param width image width.
         * @param height image height.
         * @param dither .
         * @throws IOException
         */
        public void PrnPrintBufferedImage(int[] argb, int x, int y, int width, int height, bool dither)
        {
            if (argb == null)
            {
                throw new NullReferenceException("The argb is null");
            }
            if (x < 0 || y < 0)
            {
                throw new ArgumentException("The position of image is illegal");
            }
            if (width < 1 || height < 1)
            {
                throw new ArgumentException("The size of image is illegal");
            }
            int dotCount = PrnGetParam(1);
            if (width + x > dotCount)
            {
                throw new ArgumentException("The width of image is illegal");
            }
            int areaHeight = height + y;
            if (areaHeight > 512)
            {
                throw new ArgumentException("The height of image is illegal");
            }
            ConvertARGBToGrayscale(argb, width, height);
            if (dither)
            {
                DitherImageByFloydSteinberg(argb, width, height);
            }
            ExecuteCmd(0x42, new byte[] { 0x06, (byte)areaHeight, (byte)(areaHeight >> 8) });
            try
            {
                int bufWidth = (width + 7) / 8;
                int rowsPerPage = 200 / bufWidth;
                byte[] data = new byte[bufWidth * rowsPerPage];
                int rowCursor = 0;
                while (rowCursor < height)
                {
                    int pos, row, col, bit;
                    for (pos = 0; pos < data.Length; pos++)
                    {
                        data[pos] = 0x00;
                    }
                    int y0 = Math.Min(height - rowCursor, rowsPerPage);
                    for (row = 0; row < y0; row++)
                    {
                        for (col = 0; col < width; col++)
                        {
                            bit = argb[rowCursor * width + col] < 128 ? 0x01 : 0x00;
                            data[row * bufWidth + col / 8] |= (byte)(bit << (7 - (col % 8)));
                        }
                        rowCursor++;
                    }
                    MemoryStream s = new MemoryStream();
                    s.WriteByte(0x07);
                    s.WriteByte((byte)x);
                    s.WriteByte((byte)(x >> 8));
                    s.WriteByte((byte)(y + rowCursor - y0));
                    s.WriteByte((byte)((y + rowCursor - y0) >> 8));
                    s.WriteByte((byte)width);
                    s.WriteByte((byte)(width >> 8));
                    s.WriteByte((byte)y0);
                    s.WriteByte((byte)(y0 >> 8));
                    s.Write(data, 0, y0 * bufWidth);
                    ExecuteCmd(0x42, s.ToArray());
                }
                ExecuteCmd(0x42, new byte[] { 0x08 });
            }
            finally
            {
                ExecuteCmd(0x42, new byte[] { 0x06, 0x00, 0x00 });
            }
        }

        /**
         * Returns the specified printer device configured parameter.
         * @param param numeric value of the necessary property.
         * @return requested parameter value.
         * @throws IOException
         */
        public int PrnGetParam(int param)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x04);
            s.WriteByte((byte)param);
            byte[] result = ExecuteCmd(0x42, s.ToArray());
            return ((result[3] & 0xFF) << 24) | ((result[2] & 0xFF) << 16) | ((result[1] & 0xFF) << 8) | (result[0] & 0xFF);
        }

        /**
         * Changes the specified printer device configured parameter.
         * @param param numeric value of the necessary property.
         * @param value new parameter value.
         * @throws IOException
         */
        public void prnSetParam(int param, int value)
        {
            MemoryStream s = new MemoryStream();
            s.WriteByte(0x05);
            s.WriteByte((byte)param);
            s.WriteByte((byte)value);
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)(value >> 16));
            s.WriteByte((byte)(value >> 24));
            ExecuteCmd(0x42, s.ToArray());
        }

        public interface PinpadListener
        {
            void OnPinpadRelease();
        }

        public interface SmartCardListener
        {
            void OnSmartCardInserted();
            void OnSmartCardRemoved();
        }

        public interface BarcodeListener
        {
            void OnBarcodeRead();
        }

        public interface MagstripeListener
        {
            void OnMagstripeRead();
        }

        public interface Emv2Listener
        {
            void OnOnlineAuthorisationRequest(Pinpad pinpad, byte[] data);
            void OnUpdateUserInterface(Pinpad pinpad, int message, int status, int hold);
            void OnTransactionFinish(Pinpad pinpad, byte[] data);
        }

        public interface PINEntryCompleteListener
        {
            void OnPINEntryComplete(int errorCode);
        }

        public interface RfStateChangedListener
        {
            void OnRfStateChanged(byte[] data);
        }
    }
}
