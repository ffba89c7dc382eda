namespace PrideRel
{
    /// <summary>
    /// The print job values of a print buffer: the transaction type of a job and the OPOS printer stations.
    /// </summary>
    public static class Printers
    {
        public static class PrintingType
        {
            /// <summary>A job printed as one receipt transaction.</summary>
            public const int Normal = 0;
        }

        public static class Station
        {
            public const int Receipt = 2;
            public const int Slip = 4;
        }
    }
}
