/*
 * Talks to an RFID reader over a byte stream using packets with a four-byte header (channel,
 * command or status, and a big-endian payload length) and up to 256 payload bytes. OnDataReceived
 * assembles incoming bytes into packets. Packets flagged as events announce a detected card and
 * are handed to a new thread that builds a ContactlessCard and raises OnCardDetect; all other
 * packets are queued as replies. Commands go through Transmit, which clears stale replies, writes
 * the packet and polls the queue for the answer. Locking on the instance serializes commands, and
 * locking on the packet buffer guards the buffer and the queue shared with the receive path.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Sybedor.Api.IO;
using Sybedor.Api.Util;
namespace Sybedor.Api.RFID {

	/**
	 * Supports Mifare Classic / Ultralight / Ultralight-C, DesFire, ISO14443A/B, 
	 * ISO15693, FeliCa, ST/SRI, Skidata and HID Open Supervisor cards. This class is 
	 * thread safe.
	 * 
	 * CAUTION: It is not allowed to use both - RC663 and ContactlessCard - 
	 * concurrently, because they are using the same chip (SAMX or PN512).
	 */
	public class RC663 : RFID {
		private const int IO_TIMEOUT						= 1000;
		private const int PACKET_HEADER_SIZE				= 4;		
		/// <summary>
		/// Largest payload accepted; together with the header it sets the 260-byte receive buffer,
		/// which can always hold one whole packet.
		/// </summary>
		private const int PACKET_DATA_MAX_SIZE			    = 256;
		private const int	MAX_CARDS						= 4;
		/// <summary>
		/// Channel values go in byte 0 of each command packet and come back as the channel byte of
		/// card events.
		/// </summary>
		public const int CHANNEL_MAIN					= 0x00;
		public const int CHANNEL_ISO1443A				= 0x01;
		public const int CHANNEL_ISO1443B				= 0x02;
		public const int CHANNEL_ISO15693				= 0x03;
		public const int CHANNEL_FELICA					= 0x04;
		public const int CHANNEL_STSRI					= 0x05;
		/// <summary>
		/// Command codes go in byte 1 of a packet; every one used here is sent on CHANNEL_MAIN.
		/// </summary>
		private const int RC663_COMMAND_OPEN				= 0x00;
		private const int RC663_COMMAND_CLOSE			= 0x01;
		private const int RC663_COMMAND_TRANSCEIVE		= 0x02;
		private const int RC663_COMMAND_RESUME			= 0x03;
		private const int RC663_COMMAND_SELECT			= 0x04;
		private const int RC663_COMMAND_SET_DETECTION_PARAMS = 0x0B;
		private const int RC663_MAIN_INIT				= 0x10;
		private const int RC663_MAIN_IDENT				= 0x11;
		private const int	RC663_MAIN_MIFARE_SET_KEY		= 0x20;
		private const int	RC663_MAIN_MIFARE_AUTHENTICATE	= 0x21;
		public const int CARD_UNKNOWN					= 0;
		public const int CARD_MIFARE_MINI				= 1;
		public const int CARD_MIFARE_CLASSIC_1K			= 2;
		public const int CARD_MIFARE_CLASSIC_4K			= 3;
		public const int CARD_MIFARE_ULTRALIGHT			= 4;
		public const int CARD_MIFARE_ULTRALIGHT_C		= 5;
		public const int CARD_ISO14443A					= 6;
		public const int CARD_MIFARE_PLUS				= 7;
		public const int CARD_ISO15693					= 8;
		public const int CARD_MIFARE_DESFIRE			= 9;
		public const int CARD_ISO14443B					= 10;
		public const int CARD_FELICA					= 11;
		public const int CARD_ST_SRI					= 12;
		/// <summary>
		/// Set in byte 0 of an incoming packet when it is a card event rather than a reply to a
		/// command.
		/// </summary>
		private const int EVENT_BIT				= 0x80;
		/** Card detection listener */
        private CardDetectHandler mCardDetectHandler;
		/// <summary>
		/// Bit mask sent by Enable; the two-argument constructor passes -1, which Enable sends as
		/// FF FF.
		/// </summary>
		private int mSupportedCards;
		/** Receive packet buffer */
		private byte[] mPacketBuffer;
	    /** Received packet length */
	    private int mPacketLength;
		/** Received packets list */
		private List<byte[]> mPackets = new List<byte[]>();

        /// <summary>
        /// Adding and removing handlers are synchronized on the instance, the same object Transmit
        /// locks.
        /// </summary>
        public event CardDetectHandler OnCardDetect {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { this.mCardDetectHandler += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { this.mCardDetectHandler -= value; }
        }
        public delegate void CardDetectHandler(object sender,CardDetectEventArgs e);
        public class CardDetectEventArgs : EventArgs {
            private ContactlessCard mCard;
            public CardDetectEventArgs(ContactlessCard card) {
                mCard = card;
            }
            public ContactlessCard Card {
                get { return mCard; }
            }
        }
        
        /**
		 * Initializes and instance of RFID
		 * 
		 * @param inputStream
		 *            the input stream
		 * @param outputStream
		 *            the output stream
		 */
		public RC663(IInputStream inputStream, IOutputStream outputStream, int supportedCards) : base(inputStream, outputStream){		
			mSupportedCards = supportedCards;
			mPacketBuffer = new byte [PACKET_HEADER_SIZE + PACKET_DATA_MAX_SIZE];
		}

		public RC663(IInputStream inputStream, IOutputStream outputStream): this(inputStream, outputStream, -1) {             

		}

		/// <summary>
		/// Card setup runs on a new thread because InitCard sends commands whose replies are queued
		/// only by OnDataReceived, which is still running and holding the buffer lock when this is
		/// called. If no card can be set up, detection is resumed and any IOException from that is
		/// ignored; when a card is found, resuming is left to whoever handles the event.
		/// </summary>
		private void ProcessCardEvent(int channel, byte[] data) {
			new Thread(ThreadProc).Start();
            void ThreadProc() {
                ContactlessCard card = InitCard(channel, data);
                if (card != null) {
                    RaiseOnCardDetected(card);
                } else {
                    try {
                        Resume();
                    } catch (IOException) {
                    }
                }
            }
        }

		/**
		 * Handles the incoming bytes and parses read packets.
		 * 
		 * @param buffer
		 *            the buffer with bytes to be processed
		 * @param size
		 *            the size of bytes stored in the buffer
		 */
		internal override void OnDataReceived(byte[] buffer, int size) {
			// Bytes are appended one at a time and the header is checked after each one, so a
			// packet is handled as soon as its last byte arrives. For example, 80 01 00 05
			// followed by five bytes is an event on channel 1 with a five-byte payload.
			lock (mPacketBuffer) {
				for (int i = 0; i < size; i++) {
					mPacketBuffer[mPacketLength++] = buffer[i];

					if (mPacketLength >= PACKET_HEADER_SIZE) {
						int payloadLength = ((mPacketBuffer[2] & 0xFF) << 8)
								| (mPacketBuffer[3] & 0xFF);
						// A length over 256 cannot be a valid header, so the bytes gathered so far
						// are dropped and assembly restarts with the next byte; this also keeps
						// writes inside the buffer.
						if (payloadLength > PACKET_DATA_MAX_SIZE) {
							mPacketLength = 0;
							continue;
						}
						int packetLength = PACKET_HEADER_SIZE + payloadLength;

						if (mPacketLength >= packetLength) {
							// Events are passed on without their header, while replies keep it
							// because ReadPacket reads the status from byte 1.
							bool isEvent = (mPacketBuffer[0] & EVENT_BIT) != 0;
							if (isEvent) {
								int channel = mPacketBuffer[1] & 0xFF;
								byte[] data = new byte[payloadLength];
								Array.Copy(mPacketBuffer, PACKET_HEADER_SIZE,
										data, 0, payloadLength);
								ProcessCardEvent(channel, data);
							} else {
								byte[] packet = new byte[packetLength];
								Array.Copy(mPacketBuffer, 0, packet, 0, packetLength);
								mPackets.Add(packet);
							}

							mPacketLength -= packetLength;
							Array.Copy(mPacketBuffer, packetLength, mPacketBuffer, 0,
									mPacketLength);
						}
					}
				}
			}
		}

		/// <summary>
		/// Handlers run on the thread started by ProcessCardEvent, not on the thread that called
		/// Enable.
		/// </summary>
		private void RaiseOnCardDetected(ContactlessCard card) {            
            CardDetectHandler handler = mCardDetectHandler;
            if (handler != null) {                
                handler.Invoke(this, new CardDetectEventArgs(card));
            }
        }

		/// <summary>
		/// Polls the reply queue every 10 ms for about IO_TIMEOUT milliseconds and raises
		/// IOException on a stored LastError or on timeout. Byte 1 of a reply is a status: zero
		/// returns the payload, and any other value throws RFIDException with its negation, so
		/// status 5 gives RFIDException(-5).
		/// </summary>
		private byte[] ReadPacket() {
			long timeout = Environment.TickCount + IO_TIMEOUT;
			while (true) {
				if (LastError != null) {
					throw new IOException(LastError);
				}				
				lock (mPacketBuffer) {
					if (mPackets.Count > 0) {
						byte[] packet = mPackets[0];
						mPackets.RemoveAt(0);
						int error = -packet[1];
						byte[] payload = new byte[packet.Length - PACKET_HEADER_SIZE];
						Array.Copy(packet, PACKET_HEADER_SIZE, payload, 0, payload.Length);
						if (error != 0) {
							throw new RFIDException(error);
						} else {
							return payload;
						}
					}					
				}
				if (timeout < Environment.TickCount) {
					throw new IOException("Read packet timeout");
				}
				Thread.Sleep(10);
			}
		}
		/// <summary>
		/// Stale replies are cleared before writing, so the next queued packet is taken as this
		/// command's answer; holding the instance lock stops another command from interleaving.
		/// </summary>
		private byte[] Transmit(byte[] data) {
			lock (this) {
				lock (mPacketBuffer) {
					mPackets.Clear();
				}				
				WriteBlock(data, 0, data.Length);
				return ReadPacket();
			}
		}

		/// <summary>
		/// Builds the header from the channel, the command and the payload length in two big-endian
		/// bytes, so a 3-byte payload gives 00 03.
		/// </summary>
		private byte[] Transmit(int channel, int command, byte[] data) {
			lock (this) {
				byte[] packet = new byte[PACKET_HEADER_SIZE + data.Length];
                Log.LogD("RC663::Transmit: channel=" + channel + ", command=" + command + ", data=", data);
				packet[0] = (byte) channel;
				packet[1] = (byte) command;
				packet[2] = (byte) (data.Length >> 8);
				packet[3] = (byte) (data.Length >> 0);
				Array.Copy(data, 0, packet, PACKET_HEADER_SIZE, data.Length);
				return Transmit(packet);
			}
		}
		private byte[] Transmit(int channel, int command) {
			return Transmit(channel, command, new byte[0]);
		}

		/**
		 * Transmits a packet to the card and returns its response
		 * 
		 * @param channel
		 *            the card channel
		 * @param data
		 *            the command body
		 * @return the card response
		 * @throws IOException
		 *             if transmission error occurs
		 * @throws RFIDException
		 *             if card returns an error
		 */
		public byte[] TransmitCard(int channel, byte[] data) {
			// FeliCa replies carry one leading byte, which is removed before the response is
			// returned.
			byte[] packet = Transmit(channel, RC663_COMMAND_TRANSCEIVE, data);
			if (channel == CHANNEL_FELICA) {
				byte[] response = new byte[packet.Length - 1];
				Array.Copy(packet, 1, response, 0, response.Length);
				packet = response;
			}
			return packet;
		}

		/**
		 * Transmits a packet to the card and returns its response
		 * 
		 * @param channel
		 *            the card channel
		 * @param data
		 *            the command body
		 * @return the card response
		 * @throws IOException
		 *             if transmission error occurs
		 * @throws RFIDException
		 *             if card returns an error
		 */
		public byte[] TransmitCard(int channel, byte[] data, int length) {
			byte[] body = new byte[length];
			Array.Copy(data, 0, body, 0, length);
			return TransmitCard(channel, body);
		}

		/// <summary>
		/// Builds a card object from an event payload whose layout depends on the channel, and
		/// returns it only if its Initialize succeeds. An IOException during setup, an ISO14443B
		/// event or an unknown channel gives null.
		/// </summary>
		private ContactlessCard InitCard(int channel, byte[] data) {
			ContactlessCard tag = null;
			bool ret = false;
			try {
				if (channel == CHANNEL_ISO1443A) {
					tag = new ISO14443Card(this);
					tag.channel = channel;
					int offset = 0;
					// ISO14443A payload: a two-byte ATQA, one SAK byte, then the UID; 00 44 00
					// followed by seven bytes gives ATQA 0x0044, SAK 0 and a seven-byte UID.
					tag.atqa = (short) (((data[offset] & 0xFF) << 8) | (data[offset + 1] & 0xFF));
					offset += 2;
					tag.sak = (short) (data[offset] & 0xFF);
					offset += 1;
					int length = data.Length - offset;
					tag.uid = new byte[length];
					Array.Copy(data, offset, tag.uid, 0, length);
					ret = tag.Initialize();
				} else if (channel == CHANNEL_ISO1443B) {
					ret = false;
				} else if (channel == CHANNEL_ISO15693) {
					tag = new ISO15693Card(this);
					tag.channel = channel;
					tag.type = CARD_ISO15693;
					// Byte 0 is skipped, byte 1 is the DSFID, and the remaining bytes are the UID.
					tag.dsfid = data[1];
					int length = data.Length - 2;
					tag.uid = new byte[length];
					Array.Copy(data, 2, tag.uid, 0, length);
					ret = tag.Initialize();
				} else if (channel == CHANNEL_FELICA) {
					tag = new FeliCaCard(this);
					tag.channel = channel;
					tag.type = CARD_FELICA;
					int length = 8;
					tag.uid = new byte[length];
					// FeliCa payload: two bytes skipped, an eight-byte UID, an eight-byte PMm,
					// then two bytes of request data only when more than 18 bytes arrived.
					Array.Copy(data, 2, tag.uid, 0, length);
					tag.felicaPMm = new byte[8];
					Array.Copy(data, 2 + length, tag.felicaPMm, 0, 8);
					if (data.Length > 2 + length + 8) {
						tag.felicaRequestData = new byte[2];
						Array.Copy(data, 2 + length + 8, tag.felicaRequestData, 0, 2);
					}
					ret = tag.Initialize();
				} else if (channel == CHANNEL_STSRI) {
					tag = new STSRICard(this);
					tag.channel = channel;
					tag.type = CARD_ST_SRI;
					int length = 8;
					tag.uid = new byte[length];
					Array.Copy(data, 0, tag.uid, 0, length);
					ret = tag.Initialize();
				} else {
					ret = false;
				}
			} catch (IOException) {
				ret = false;
			}
			return ret == true ? tag : null;
		}

		/**
		 * Enables the card detection module.
		 * 
		 * CAUTION: Should be called when card detection is needed.
		 * 
		 * CAUTION: It is not allowed to use both - RC663 and ContactlessCard - 
		 * concurrently, because they are using the same chip (SAMX or PN512).
		 * 
		 * @throws IOException
		 *             if transmission error occurs
		 */
		public void Enable() {
			// With the default mask of -1, the first two bytes are FF FF.
			byte[] data = new byte[4];
			data[0] = (byte) (mSupportedCards >> 8); /* supported cards */
			data[1] = (byte) (mSupportedCards); /* supported cards */
			data[2] = 0x00; /* returns only UID */
			data[3] = 200; /* polling timeout */
			Transmit(CHANNEL_MAIN, RC663_MAIN_INIT, data);		
		}

		/**
		 * Disables the card detection module.
		 * 
		 * CAUTION: Should be called when card detection is no longer needed.
		 * 
		 * @throws IOException
		 *             if transmission error occurs
		 */
		public void Disable() {
			Transmit(CHANNEL_MAIN, RC663_COMMAND_CLOSE);
		}

		/**
		 * Resumes the card detection module.
		 * 
		 * @throws IOException
		 *             if transmission error occurs
		 */
		public void Resume() {
			Transmit(CHANNEL_MAIN, RC663_COMMAND_RESUME);
		}

		/// <summary>
		/// Sends a nine-byte detection-parameter body: a fixed leading 0x04, the system code in two
		/// big-endian bytes, the request code, the time slot, then the detection and interval times
		/// as two big-endian bytes each.
		/// </summary>
		private void SetFelicaPollingParams(int requestCode, int systemCode,
				int timeSlot, int detectionTime, int intervalTime) {
			byte[] data = { 0x04, (byte) (systemCode >> 8),
					(byte) (systemCode), (byte) (requestCode),
					(byte) (timeSlot), (byte) (detectionTime >> 8),
					(byte) (detectionTime), (byte) (intervalTime >> 8),
					(byte) (intervalTime) };
			Transmit(CHANNEL_MAIN, RC663_COMMAND_SET_DETECTION_PARAMS, data);
		}

		
    }
}
