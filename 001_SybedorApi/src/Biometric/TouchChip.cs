/*
 * Drives a fingerprint module by sending single-byte command codes from 0xA1 to 0xAC, each
 * followed by its arguments, through the subclass's Transmit. Every reply begins with a decimal
 * status in ASCII digits. ParseResponse reads that status, throws a TouchChipException when it is
 * non-zero, and returns only the bytes after it. Text replies are then decoded as UTF-8 and some
 * are parsed as integers or comma lists. Capturing an image takes two steps: one command reports
 * the total image size, then the image is fetched in pieces by offset and length and joined.
 */
using System;
using System.Text;
using System.IO;
namespace Sybedor.Api.Biometric {
    public abstract class TouchChip {
	    public const int IMAGE_SIZE_SMALL = 0, IMAGE_SIZE_LARGE = 1;
	    public const int IMAGE_FORMAT_ANSI = 0, IMAGE_FORMAT_ISO = 1;
	    public const int IMAGE_COMPRESSION_NONE = 0;
	    public const int TEMPLATE_FORMAT_NATIVE = 0, TEMPLATE_FORMAT_ANSI = 1, TEMPLATE_FORMAT_ISO_FMR = 2, TEMPLATE_FORMAT_ISO_FMC_N = 3, TEMPLATE_FORMAT_ISO_FMC_C = 4;

        /// <summary>
        /// Called during the image download with the total size, the number of bytes received so
        /// far and the chunk just received; GetIdentity ignores the return value.
        /// </summary>
        public delegate bool OnDataReceivedHandler(int totalSize, int bytesRecv, byte[] data);

        /// <summary>
        /// Sends one complete command frame and returns the raw reply, which every caller passes
        /// through ParseResponse.
        /// </summary>
        protected  abstract byte[] Transmit(byte[] input);

        protected TouchChip() {

        }
        /// <summary>
        /// Skips any bytes before the first ASCII digit, reads the run of digits as a decimal
        /// status, then drops the single byte that ends the run. For "12 abc" the status is 12 and
        /// TouchChipException(-12) is thrown; for "0 ok" the bytes "ok" are returned. A reply with
        /// no digits, or with nothing after the digits, yields an empty array.
        /// </summary>
        private byte[] ParseResponse(byte[] response) {
            int status = 0;
            int index = 0;
            for(; index < response.Length; index++) {
                int c = response[index] & 0xFF;
                if(c>=0x30 && c<= 0x39) { break; }
            }
		    for (;index<response.Length;index ++) {
                int c = response[index] & 0xFF;
			    if (c >= 0x30 && c <= 0x39) {
				    status = status * 10 + c - 0x30;
			    }
                else {
				    index ++;
				    break;
			    }
		    }
            if(status!=0) {
                throw new TouchChipException(-status);
            }
		    byte[] data = new byte[response.Length - index];
            Array.Copy(response, index, data, 0, data.Length);		    
		    return data;
	    }

	    private String ParseResponseAsString(byte[] response) {
            byte[] data = ParseResponse(response);
		    return Encoding.UTF8.GetString(data, 0, data.Length);
	    }

        /// <summary>
        /// The length is sent in one byte, so identities longer than 100 bytes are refused before
        /// anything is sent. The reply text after the status is parsed as an int, so a non-numeric
        /// reply raises FormatException.
        /// </summary>
        public int EnrolIdentity(byte[] identity) {
            if (identity.Length > 100) {
				throw new ArgumentException("The parameter 'identity' contains too much data");
			}
		    MemoryStream os = new MemoryStream();
		    os.WriteByte(0xA1);
		    os.WriteByte((byte) identity.Length);
		    os.Write(identity, 0, identity.Length);
		    byte[] response = Transmit(os.ToArray());
		    return Int32.Parse(ParseResponseAsString(response));
	    }
        public int EnrolIdentity(String identity) {
            return EnrolIdentity(Encoding.UTF8.GetBytes(identity));
        }
        /// <summary>
        /// The slot is sent as one byte, so only its low eight bits reach the device; the reply is
        /// parsed only so that a non-zero status throws.
        /// </summary>
        public void DeleteIdentity(int slot) {
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xA2);
            os.WriteByte((byte) slot);
            byte[] response = Transmit(os.ToArray());
            ParseResponse(response);
        }

        /// <summary>
        /// The payload after the status goes to Identity, which splits it into a second decimal
        /// number and the stored identity bytes.
        /// </summary>
        public Identity CheckIdentity() {
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xA3);
            byte[] response = Transmit(os.ToArray());
            byte[] data = ParseResponse(response);
            return new Identity(data);
        }
	    /// <summary>
	    /// Expects the payload to be decimal numbers separated by commas, so "1,4,7" gives {1, 4,
	    /// 7}, and an empty payload gives an empty array.
	    /// </summary>
	    public int []ListSlots() {	
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xA4);
            byte[] response = Transmit(os.ToArray());
            String []slots = ParseResponseAsString(response).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int []result = new int[slots.Length];
            for (int i = 0; i < slots.Length; i++) {
                result[i] = Int32.Parse(slots[i]);
            }
            return result;  
	    }	
        /// <summary>
        /// Asks for the image size first, then requests chunks of at most 2044 bytes until that
        /// size is reached, copying each chunk to its offset; a 5000-byte image arrives as 2044,
        /// 2044 and 912 bytes. If a handler is given, it is called once with zero progress and an
        /// empty array before the first chunk, then once after each chunk.
        /// </summary>
        public AnsiIso GetIdentity(int imageSize, int imageFormat, int imageCompression, OnDataReceivedHandler handler) {
            int totalBytes = GetIdentity(imageSize, imageFormat, imageCompression);
            byte[] image = new byte[totalBytes];
            int offset = 0;
            if (handler != null) {
                handler(totalBytes, offset, new byte[0]);
            }
            while (offset < totalBytes) {
                int length = Math.Min(totalBytes - offset, 2044);
                byte[] data = GetImageData(offset, length);
                Array.Copy(data, 0, image, offset, data.Length);
                offset += data.Length;
                if (handler != null) {
                    handler(totalBytes, offset, data);
                }
            }
            return new AnsiIso(image, imageFormat == IMAGE_FORMAT_ISO);
        }
        private int GetIdentity(int imageSize, int imageFormat, int imageCompression) {
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xA6);
            os.WriteByte((byte) imageSize);
            os.WriteByte((byte) imageFormat);
            os.WriteByte((byte) imageCompression);
                byte[] response = Transmit(os.ToArray());
                byte[] data = ParseResponse(response);
                // The first four payload bytes hold the image size, most significant byte first,
                // so 00 00 13 88 gives 5000.
                return ((data[0] & 0xFF) << 24) |
                    ((data[1] & 0xFF) << 16) |
                    ((data[2] & 0xFF) << 8) |
                    (data[3] & 0xFF);
        }
        /// <summary>
        /// The offset and the length are each sent as four big-endian bytes after the command code.
        /// </summary>
        private byte[] GetImageData(int offset, int length) {
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xA7);
            os.WriteByte((byte) (offset >> 24));
            os.WriteByte((byte) (offset >> 16));
            os.WriteByte((byte) (offset >> 8));
            os.WriteByte((byte) (offset >> 0));
            os.WriteByte((byte) (length >> 24));
            os.WriteByte((byte) (length >> 16));
            os.WriteByte((byte) (length >> 8));
            os.WriteByte((byte) (length >> 0));
            byte[] response = Transmit(os.ToArray());
            return ParseResponse(response);
        }
        public void WipeIdentity() {
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xA8);
            byte[] response = Transmit(os.ToArray());
            ParseResponse(response);
        }
        public String GetLibraryInformation() {
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xA9);
            byte[] response = Transmit(os.ToArray());						
            byte[] data = ParseResponse(response);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }
        public byte[] GetTemplate(int format) {
            MemoryStream os = new MemoryStream();
            os.WriteByte(0xAA);
			os.WriteByte((byte) format);
			byte[] response = Transmit(os.ToArray());						
			return ParseResponse(response);
        }
        /// <summary>
        /// Here the slot byte is sent before the format byte.
        /// </summary>
        public byte[] GetTemplate(int format, int slot) {
			MemoryStream os = new MemoryStream();
			os.WriteByte(0xAB);
            os.WriteByte((byte) slot);
			os.WriteByte((byte) format);
			byte[] response = Transmit(os.ToArray());						
			return ParseResponse(response);
        }
        /// <summary>
        /// The template length is sent as four big-endian bytes ahead of the data, and the reply
        /// after the status is parsed as an int.
        /// </summary>
        public int SetTemplate(int format, byte[] data) {
            MemoryStream os = new MemoryStream();
			os.WriteByte(0xAC);
			os.WriteByte((byte) format);
            os.WriteByte((byte) (data.Length >> 24));
            os.WriteByte((byte) (data.Length >> 16));
            os.WriteByte((byte) (data.Length >> 8));
            os.WriteByte((byte) (data.Length >> 0));            
            os.Write(data, 0, data.Length);
            byte[] response = Transmit(os.ToArray());						
			return Int32.Parse(ParseResponseAsString(response));
        }

        /// <summary>
        /// Reads a decimal slot from the start of the CheckIdentity payload and keeps the bytes
        /// after the one byte that ends it. Unlike ParseResponse, it does not skip leading
        /// non-digits, so a payload that starts with a non-digit gives slot 0 and an identity
        /// beginning at the second byte.
        /// </summary>
        public class Identity {
            private int mSlot = 0;
            private byte[] mIdentity;
            internal Identity(byte[] response) {
                int index = 0;
                for(index = 0; index < response.Length; index++) {
                    int c = response[index] & 0xFF;
                    if(c>=0x30 && c<= 0x39) {
                        mSlot = mSlot * 10 + c - 0x30;
                    }     
                    else {
                        index ++;
                        break;
                    }
                }                
                mIdentity = new byte[response.Length - index];
                Array.Copy(response, index, mIdentity, 0, mIdentity.Length);
            }
            public int GetSlot() {
                return mSlot;
            }
            public byte[] GetIdentity() {
                return mIdentity;
            }
            public String GetIdentityAsString() {                
                return Encoding.UTF8.GetString(mIdentity, 0, mIdentity.Length);
            }
            public override String ToString() {
                return "Identity [slot=" + GetSlot() + ",identity=" + GetIdentityAsString() + "]";
            }
        }
    }
}
