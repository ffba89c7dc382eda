using System;
using System.Collections.Generic;

namespace MelriVik.NAV.Opos.Forecourt_Objects
{
    /// <summary>
    /// Holds the forecourt model: fuelling points, the grade list and country settings. All three
    /// collections are created empty in the constructor, so callers can enumerate them without null
    /// checks.
    /// </summary>
    public class Forecourt
    {
        public List<FuellingPoint> FuellingPoints { get; set; }
        public List<Grade> Grades { get; set; }
        /// <summary>
        /// Public field rather than property; values are untyped, so readers must cast to whatever
        /// type was stored under each key.
        /// </summary>
        public Dictionary<string, object> CountrySettings;

        public Forecourt()
        {
            FuellingPoints = new List<FuellingPoint>();
            Grades = new List<Grade>();
            CountrySettings = new Dictionary<string, object>();
        }

        /// <summary>
        /// Adds grade to grade list, if it is not in list already
        /// </summary>
        /// <param name="g">grade object to add</param>
        public void TryAddGrade(Grade g)
        {
            // Grades are unique by Id only; a second grade with the same Id is dropped silently,
            // even if its name or price differs, and the first one added stays.
            foreach (Grade grd in Grades)
            {
                // Dereferences g, so a null argument throws NullReferenceException unless the list
                // is empty.
                if (g.Id == grd.Id)
                    return;
            }
            Grades.Add(g);
        }

        /// <summary>
        /// Gets grade object by its identifier
        /// </summary>
        /// <param name="Id">grade identifier</param>
        /// <returns>grade object with a given identifier, or null</returns>
        public Grade GetGradeById(int Id)
        {
            // Linear search returning the first match; with duplicate Ids added directly to
            // Grades, later ones are never found here.
            foreach (Grade g in Grades)
            {
                if (g.Id == Id)
                    return g;
            }
            return null;
        }

        /// <summary>
        /// Gets FuellingPoint object by its identifier
        /// </summary>
        /// <param name="fpId">FuellingPoint identifier</param>
        /// <returns>FuellingPoint object with a given identifier, or null</returns>
        public FuellingPoint GetFuellingPointById(int fpId)
        {
            foreach (FuellingPoint fp in FuellingPoints)
            {
                if (fp.Id == fpId)
                    return fp;
            }
            return null;
        }

        /// <summary>
        /// Gets FuellingPointTransaction object by transaction sequential identifier 
        /// </summary>
        /// <param name="fpId">FuellingPoint identifier</param>
        /// <param name="transSeqId">transaction sequential identifier</param>
        /// <returns>FuellingPointTransaction object with a given identifier, or null</returns>
        public FuellingPointTransaction GetFuellingPointTransactionById(int fpId, int transSeqId)
        {
            // Two-level lookup: an unknown fuelling point or a null Transactions list both give
            // null, same as an unknown sequence number.
            FuellingPoint fuellingPoint = GetFuellingPointById(fpId);
            if (fuellingPoint == null || fuellingPoint.Transactions == null)
                return null;

            foreach (FuellingPointTransaction t in fuellingPoint.Transactions)
            {
                if (t.TransSeqId == transSeqId)
                    return t;
            }

            return null;
        }
    }

    /// <summary>
    /// One pump. The constructor fills every list with an empty instance and strings with empty
    /// text, so a new point has no grades, transactions, operations or substates and zero presets.
    /// </summary>
    public class FuellingPoint
    {
        public int Id { get; set; }
        public int ActivePriceGroupId { get; set; }
        public FuellingPointState State { get; set; }
        public List<FuellingPointTransaction> Transactions{ get; set; }
        public List<Grade> Grades { get; set; }
        public List<FuellingPointOperation> AvailableOperations { get; set; }
        public string Error { get; set; }
        public decimal PresetAmount { get; set; }
        public decimal PresetVolume { get; set; } 
        public bool DriveOff { get; set; }
        public int AuthorizedGradeId { get; set; }
        public int LockId { get; set; }
        public bool PrepayAvailable { get; set; }
        public string AuthorizedTransactionId { get; set; }
        public List<FuellingPointSubstate> SubStates { get; set; }

        /// <summary>
        /// constructor method of FuellingPoint object
        /// </summary>
        /// <param name="Id">FuellingPoint identifier</param>
        public FuellingPoint(int Id)
        {
            this.Id = Id;
            Transactions = new List<FuellingPointTransaction>();
            Grades = new List<Grade>();
            // Empty strings rather than null, so string checks on Error and
            // AuthorizedTransactionId do not need a null test.
            Error = "";
            AuthorizedTransactionId = "";
            PresetAmount = 0.00M;
            PresetVolume = 0.00M;
            // Zero is the starting value for the Id fields here; FuellingPointTransaction.Locked
            // treats a LockId of zero as unlocked.
            ActivePriceGroupId = 0;
            AuthorizedGradeId = 0;
            DriveOff = false;
            PrepayAvailable = false;
            LockId = 0;
            AvailableOperations = new List<FuellingPointOperation>();
            SubStates = new List<FuellingPointSubstate>();
        }

        /// <summary>
        /// returns FuellingPointTransaction object corresponding to the transaction sequential number provided
        /// </summary>
        /// <param name="TransSeqId">sequential transaction number</param>
        /// <returns>FuellingPointTransaction object corresponding to the transaction sequential number or null if no object is found</returns>
        public FuellingPointTransaction GetTransaction(int TransSeqId)
        {
            // First transaction with the matching sequence number wins; Add does not reject
            // duplicates.
            foreach (FuellingPointTransaction fpt in Transactions)
            {
                if (fpt.TransSeqId == TransSeqId)
                    return fpt;
            }

            return null;
        }

        /// <summary>
        /// Adds a FuellingPointTransaction to the Transaction list
        /// </summary>
        /// <param name="fpt">FuellingPointTransaction object to add to the transaction list</param>
        public void Add(FuellingPointTransaction fpt)
        {
            // Stamps the owning point's Id onto the transaction before storing it, overwriting any
            // FuellingPointId already set, so a transaction moved here always reports this point.
            fpt.FuellingPointId = this.Id;
            this.Transactions.Add(fpt);
        }

        /// <summary>
        /// Looks for the grade in the grade list corresponding to the identifier and returns the grade object, otherwise null.
        /// </summary>
        /// <param name="gradeId">grade identifier</param>
        /// <returns>Grade object corresponding to the identifier given</returns>
        public Grade GetGrade(int gradeId)
        {
            foreach (Grade g in Grades)
            {
                if (gradeId == g.Id)
                    return g;
            }

            return null;
        }
    }

    /// <summary>
    /// One dispense on a fuelling point. Only Grade, LockId and DriveOff are set by the
    /// constructor; strings such as TransactionId stay null and DateTimes stay at their default.
    /// </summary>
    public class FuellingPointTransaction
    {
        /// <summary>
        /// The transaction Id (Unique across whole system)
        /// </summary>
        public string TransactionId { get; set; }
        public int TransSeqId { get; set; }
        public int LockId { get; set; }
        public decimal Volume { get; set; }
        public decimal Amount { get; set; }
        public decimal PresetAmount { get; set; }
        public decimal PresetVolume { get; set; }
        public Grade Grade { get; set; }
        public int NozzleId { get; set; }
        public int FuellingPointId { get; set; }
        public String StoreId { get; set; }
        public decimal Price { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool DriveOff { get; set; }
        /// <summary>
        /// The ForourData xml to return on transkey
        /// </summary>
        public string LinkBackBlob { get; set; }
        public int PriceGroupId { get; set; }
        public TransactionType TransactionType { get; set; }
        public int ServiceModeId { get; set; }

        /// <summary>
        /// constructor method of FuellingPointTransaction
        /// </summary>
        public FuellingPointTransaction()
        {
            // Placeholder grade with Id 0 and empty name, so Grade is never null on a new
            // transaction and Grade.Id can be read directly.
            this.Grade = new Grade(0, "");
            LockId = 0;
            DriveOff = false;
        }

        /// <summary>
        /// method to return an information if the transactions is locked
        /// </summary>
        /// <returns>true if the transaction is locked, otherwise false</returns>
        public bool Locked()
        {
            // Any non-zero LockId counts as locked, including negative values.
            return LockId != 0;
        }
    }

    /// <summary>
    /// Price is not set by the constructor and stays 0 until assigned.
    /// </summary>
    public class Grade
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }

        /// <summary>
        /// constructor method of Grade method
        /// </summary>
        /// <param name="id">grade identifier</param>
        /// <param name="name">grade name</param>
        public Grade(int id, string name)
        {
            this.Id = id;
            this.Name = name;
        }
    }

    /// <summary>
    /// Carries prepay preset data back with a transaction line. PresetAmount and PresetVolume are
    /// both kept; the constructor does not check that only one is set.
    /// </summary>
    public class ReturnData
    {
        public string TransactionId { get; set; }
        public int LineId { get; set; }
        public decimal PresetAmount { get; set; }
        public decimal PresetVolume { get; set; }
        public int GradeId { get; set; }
        /// <summary>
        /// constructor method of ReturnData method
        /// </summary>
        /// <param name="lineId">transaction line identifier</param>
        /// <param name="presetAmount">preset amount attached by user to the pump before dispensing of fuel</param>
        /// <param name="gradeId">fuel grade identifier</param>
        public ReturnData(String transactionId, int lineId, decimal presetAmount, decimal presetVol, int gradeId)
        {
            this.TransactionId = transactionId;
            this.LineId = lineId;
            this.PresetAmount = presetAmount;
            this.GradeId = gradeId;
            this.PresetVolume = presetVol;
        }
    }
}
