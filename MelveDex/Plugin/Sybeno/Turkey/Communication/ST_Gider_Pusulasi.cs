namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    /// <summary>
    /// Stopaj ve vergi iadeleri icin tanimlanmis structure (credit note)
    /// </summary>
    internal class ST_Gider_Pusulasi
    {
        /// <summary>
        /// Gider Pusulası' nda alıcı ad soyad bilgisi yer almasını sağlar.
        /// </summary>
        public string AliciAdiSoyadi { get; set; }
        public string AliciAdres { get; set; }
        public string AliciUnvan { get; set; }
        public string SaticiAdiSoyadi { get; set; }
        public string FaturaSeri { get; set; }
        public string FaturaSira { get; set; }
        public string FaturaTarih { get; set; }
        /// <summary>
        /// StopajOrani is the withholding rate sent with the credit note.
        /// </summary>
        public ushort StopajOrani { get; set; }
        /// <summary>
        /// KDVDahil tells whether amounts already include VAT.
        /// </summary>
        public bool KDVDahil { get; set; }
    };
    }
