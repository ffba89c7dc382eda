namespace MelveDex.Plugin.Sybeno.Turkey.Communication
{
    /// <summary>
    /// struct added for AdiSoyadi,Adres,VergiDairesi,Unvan
    /// </summary>
    internal class ST_SMMData
    {
        public string AdiSoyadi { get; set; }
        public string Adres { get; set; }
        public string VergiDairesi { get; set; }
        public string Unvan { get; set; }
        public string VknTckn { get; set; }
        /// <summary>
        /// StopajOrani and TevkifatOrani are the withholding rates, stored as int unlike the ushort
        /// rate in ST_Gider_Pusulasi.
        /// </summary>
        public int StopajOrani { get; set; }
        public int TevkifatOrani { get; set; }
    };

	internal class ST_BankSubPaymentInfo
	{
		public ushort type;
		public uint amount;
		public string name;

		public ST_BankSubPaymentInfo()
		{
			// Names start empty rather than null so string handling on them does not fail.
			name = "";
		}
	};

	internal class ST_printerDataForOneLine
	{
		public uint Flag;
		public byte lineLen; //!< length of line
		public string line; //!< line

		public ST_printerDataForOneLine()
		{
			line = "";
		}
	};

	internal class Z_tax
	{
		public long totalAmount;
		public long totalTax;
		public ushort taxRate;
		public Z_tax() { }
	};

    internal class Z_cashier
	{
		public long totalAmount;
		/// <summary>
		/// Fixed at 12 bytes, so a longer cashier name does not fit.
		/// </summary>
		public byte[] name; //!<  carying string of up to 12 symbols length
		public Z_cashier()
		{
			name = new byte[12];
		}
	};

    internal class Z_cinema
    {
		public Z_sale sale; //!<  Cinema information about sale
		public Z_refund refund; //!<  Cinema information about refund
		public Z_invoiceSale invoiceSale; //!< Information about invoice sale
        public Z_cinema() {}
    }

    internal class Z_sectorData
    {
        /// <summary>
        /// The eight slots are null until assigned.
        /// </summary>
        public Z_cinema[] cinema = new Z_cinema[8];
    }
}
