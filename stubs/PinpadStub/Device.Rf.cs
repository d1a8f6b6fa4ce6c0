// Part of the pinpad stand-in (a device stand-in, not the real pinpad): command group 0x39 RF reader.
// The data of each command is a packet for the RC663 reader behind the pinpad: channel, command,
// payload length (two bytes, big-endian), payload. The reply data is a packet of the same frame with
// the status in place of the command; a detected card is announced by an RF event (0x0A) whose data
// is such a packet with 0x80 in byte 0 and the card's channel in byte 1. The cards are in Rf*.cs.
using System;
using System.Collections.Generic;
using static Sybedor.Api.Pinpad.Pinpad;

namespace PinpadStub
{
    public partial class PinpadDevice
    {
        private const int RC663_CHANNEL_ISO14443A = 0x01;
        private const int RC663_CHANNEL_ISO15693 = 0x03;
        private const int RC663_CHANNEL_FELICA = 0x04;
        private const int RC663_CHANNEL_STSRI = 0x05;
        private const int RC663_COMMAND_CLOSE = 0x01;
        private const int RC663_COMMAND_TRANSCEIVE = 0x02;
        private const int RC663_COMMAND_RESUME = 0x03;
        private const int RC663_MAIN_INIT = 0x10;
        private const int MF_SETKEY = 0x01;

        /// <summary>Reply statuses; the library raises RFIDException with the status negated.</summary>
        private const int RF_NO_ANSWER = 6;      // no card answered: removed, field off, another UID, or mute
        private const int RF_INVALID_COMMAND = 17;
        private const int RF_CARD_ERROR = 20;    // the card answered with an error

        private readonly object mRfLock = new object();
        private readonly Dictionary<string, RfCard> mRfCards = new Dictionary<string, RfCard>();
        private readonly Dictionary<int, byte[]> mMifareKeys = new Dictionary<int, byte[]>();
        private RfCard mRfCard;
        private bool mRfEnabled;
        private bool mRfArmed;
        private int mRfSupportedCards;

        /// <summary>A card in the field: what it tells the reader when detected, and its answers to frames.</summary>
        private abstract class RfCard
        {
            public abstract int Channel { get; }

            /// <summary>The event payload, laid out per channel as RC663.InitCard reads it.</summary>
            public abstract byte[] Detect();

            /// <summary>Answers a card frame; throws DeviceError with the reader status on an error.</summary>
            public abstract byte[] Transceive(byte[] frame);
        }

        /// <summary>
        /// Puts the card of that kind in the field in place of any other: mifare1k, ultralightc,
        /// iso15693, felica or stsri. There is one card of each kind, and it keeps its memory.
        /// </summary>
        public void PlaceCard(string kind)
        {
            lock (mRfLock)
            {
                RfCard card;
                if (!mRfCards.TryGetValue(kind, out card))
                {
                    switch (kind)
                    {
                        case "mifare1k": card = new RfMifareClassic(mMifareKeys); break;
                        case "ultralightc": card = new RfUltralightC(); break;
                        case "iso15693": card = new RfIso15693Tag(); break;
                        case "felica": card = new RfFeliCaTag(this); break;
                        case "stsri": card = new RfSriTag(); break;
                        default: throw new ArgumentException("unknown card kind " + kind);
                    }
                    mRfCards[kind] = card;
                }
                mRfCard = card;
                RfDetect();
            }
        }

        /// <summary>Takes the card away from the field; from then on no card answers.</summary>
        public void RemoveCard()
        {
            lock (mRfLock)
            {
                mRfCard = null;
            }
        }

        private byte[] HandleRf(byte[] data)
        {
            int channel = data[0];
            byte[] payload = new byte[(data[2] << 8) | data[3]];
            Array.Copy(data, 4, payload, 0, payload.Length);
            int status = ERROR_NONE;
            byte[] reply = new byte[0];
            lock (mRfLock)
            {
                try
                {
                    switch (data[1])
                    {
                        case RC663_MAIN_INIT: // supported cards (a bit 1 << channel each), reply mode, polling time
                            mRfSupportedCards = (payload[0] << 8) | payload[1];
                            mRfEnabled = true;
                            mRfArmed = true;
                            RfDetect();
                            break;
                        case RC663_COMMAND_CLOSE:
                            mRfEnabled = false;
                            break;
                        case RC663_COMMAND_RESUME:
                            mRfArmed = true;
                            RfDetect();
                            break;
                        case RC663_COMMAND_TRANSCEIVE:
                            if (channel == RC663_CHANNEL_ISO14443A && payload[0] == MF_SETKEY)
                            {
                                // the reader's own Mifare key store: key index, key type, six key bytes
                                byte[] key = new byte[6];
                                Array.Copy(payload, 3, key, 0, 6);
                                mMifareKeys[(payload[1] << 8) | payload[2]] = key;
                                break;
                            }
                            if (!mRfEnabled || mRfCard == null || mRfCard.Channel != channel)
                            {
                                throw new DeviceError(RF_NO_ANSWER);
                            }
                            reply = mRfCard.Transceive(payload);
                            break;
                        default:
                            throw new DeviceError(RF_INVALID_COMMAND);
                    }
                }
                catch (DeviceError e)
                {
                    status = e.Status;
                }
            }
            return RfPacket(channel, status, reply);
        }

        /// <summary>
        /// Reports the card in the field once detection is on and armed (by RC663_MAIN_INIT or
        /// RESUME) and its channel is among the supported cards; then waits for the next RESUME.
        /// </summary>
        private void RfDetect()
        {
            if (mRfEnabled && mRfArmed && mRfCard != null && (mRfSupportedCards & (1 << mRfCard.Channel)) != 0)
            {
                mRfArmed = false;
                SendEvent(EVENT_RF, RfPacket(0x80, mRfCard.Channel, mRfCard.Detect()));
            }
        }

        private static byte[] RfPacket(int first, int second, byte[] payload)
        {
            byte[] packet = new byte[4 + payload.Length];
            packet[0] = (byte)first;
            packet[1] = (byte)second;
            packet[2] = (byte)(payload.Length >> 8);
            packet[3] = (byte)payload.Length;
            Array.Copy(payload, 0, packet, 4, payload.Length);
            return packet;
        }
    }
}
