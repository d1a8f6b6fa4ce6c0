/*
 * Holds the state of one detected contactless card as public fields and ties it to the RC663
 * module used to reach it; subclasses supply Initialize and Deinitialize, and WaitRemove runs
 * Deinitialize before calling Resume on the module.
 */
namespace Sybedor.Api.RFID
{
    /// <summary>
    /// The class represents a contactless card.
    /// </summary>
    public abstract class ContactlessCard
    {
        public const int CARD_UNKNOWN          = 0;
        public const int CARD_MIFARE_MINI      = 1;
        public const int CARD_MIFARE_CLASSIC_1K = 2;
        public const int CARD_MIFARE_CLASSIC_4K = 3;
        public const int CARD_MIFARE_ULTRALIGHT = 4;
        public const int CARD_MIFARE_ULTRALIGHT_C = 5;
        public const int CARD_ISO14443A         = 6;
        public const int CARD_MIFARE_PLUS       = 7;
        public const int CARD_ISO15693          = 8;
        public const int CARD_MIFARE_DESFIRE    = 9;
        public const int CARD_ISO14443B         = 10;
        public const int CARD_FELICA            = 11;
        public const int CARD_ST_SRI           = 12;

        public bool brisavan64Card;
        public int channel;
        public int type;
        public byte[] uid;
        public int capacity;
        public short atqa;
        public short sak;
        public byte afi;
        public byte dsfid;
        public int blockSize;
        public int maxBlocks;
        
        public bool iso14Protocol;
        public byte[] rats;

        public byte[] felicaPMm;
        public byte[] felicaRequestData;

        /// <summary>
        /// Module that every card operation is sent through; set once by the constructor.
        /// </summary>
        protected RC663 mModule;

        public abstract bool Initialize();
        public abstract bool Deinitialize();

        public ContactlessCard (RC663 module)
        {
            mModule = module;
        }

        /// <summary>
        /// Deinitialize runs first so the card is finished with before the module is told to
        /// resume; in ISO14443Card that call only returns once a forced select throws.
        /// </summary>
        public void WaitRemove()
        {
            Deinitialize();
            mModule.Resume();
        }

        public RFID Module
        {
            get
            {
                return mModule;
            }
        }

    } // class ContactlessCard

} // namespace Sybedor.Api.RFID
