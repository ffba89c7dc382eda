namespace MelriVik.NAV.Opos
{
	/// <summary>
	/// Command codes for device operations. The numeric values are explicit, so they can be stored
	/// or sent as integers; renumbering or reusing a value would change the meaning of stored or
	/// exchanged codes.
	/// </summary>
	public enum DeviceAction
	{
		OPEN = 0,
		CLOSE = 1,
		CLAIM = 2,
		RELEASE = 3,
		SET_BINARYCONVERSION = 4,
		CLEAR_OUTPUT = 5,
		CLEAR_INPUT_PROPERTIES = 6,
		SET_DEVICE_ENABLED = 7,
		SET_MAPMODE = 8,
		SET_ASYNCMODE = 9,
		SET_CHARACTERSET = 10,
		START_PRINT_TRANSACTION = 11,
		END_PRINT_TRANSACTION = 12,
		CUT_PAPER = 13,
		PRINT_NORMAL = 14,
		PRINT_BARCODE = 15,
		SET_BITMAP = 16,
		PRINT_BITMAP = 17,
		BEGIN_INSERT_DOCUMENT = 18,
		END_INSERT_DOCUMENT = 19,
		BEGIN_REMOVE_DOCUMENT = 20,
		END_REMOVE_DOCUMENT = 21,
		ROTATE = 22,
		SET_DECODE_DATA = 23,
		SET_AUTO_DISABLE = 24,
		SET_DATA_EVENT_ENBALED = 25,
		CLEAR_INPUT = 26,
		OPENDRAWER = 27,
		WAIT_DRAWER_CLOSE = 28,
		CLEAR_TEXT = 29,
		DISPLAY_TEXT_AT = 30,
		SET_TAREWEIGHT = 31,
		SET_UNITPRICE = 32,
		READ_WEIGHT = 33,
		ZERO_SCALE = 34,
		DISPLAY_TEXT = 35,
		WAIT_FOR_LOCK_CHANGE = 36,
		SOUND = 37,
		SOUNDIMMEDIATE = 38,
		SET_PORTNAME = 39,
		/// <summary>
		/// SET_BOUDRATE and SET_BAUDRATE are separate members with values 40 and 51; both names are
		/// part of the enum and either value may be in use.
		/// </summary>
		SET_BOUDRATE = 40,
		SET_PARITY = 41,
		SET_DATABITS = 42,
		SET_FLOWCONTROL = 43,
		SET_STOPBITS = 44,
		RETRIEVE_CARD_PROPERTY = 45,
		ENABLE_FOR_SWIPE = 46,
		DISABLE_FOR_SWIPE = 47,
		MSR_CONFIRGURE = 48,
		SET_RTS = 49,
		SET_DTR = 50,
		SET_BAUDRATE = 51,
		SET_CUSTOM_PROPERTIES = 52,
		PRINTER_READY = 53,
		RESET_PRINTER = 54,
		BEGIN_NON_FISCAL = 55,
		END_NON_FISCAL = 56,
		BEGIN_FISCAL_RECEIPT = 57,
		END_FISCAL_RECEIPT = 58,
		PRINT_REC_ITEM = 59,
		PRINT_REC_ITEM_ADJUSTMENT = 60,
		PRINT_REC_FUEL_ITEM = 61,
		PRINT_REC_ITEM_FUEL_VOID = 62,
		PRINT_REC_ITEM_REFUND = 63,
		PRINT_REC_SUBTOTAL = 64,
		PRINT_REC_SUBTOTAL_ADJUSTMENT = 65,
		PRINT_REC_TOTAL = 66,
		PRINT_REC_REFUND = 67,
		PRINT_REC_MESSAGE = 68,
		PRINT_REC_NOTPAID = 69,
		PRINT_REC_CASH = 70,
		PRINT_X_REPORT = 71,
		PRINT_Z_REPORT = 72,
		GET_DATA = 73,
		SET_HEADER_LINE = 74,
		SET_TRAILER_LINE = 75,
		SET_DATE = 76,
		GET_DATE = 77,
		GET_TOTALIZER = 78,
		CLEAR_ERROR = 79,
		BEGIN_FISCAL_DOC = 80,
		PRINT_FISCAL_DOC_LINE = 81,
		END_FISCAL_DOC = 82,
		BEGIN_FIXED_OUTPUT = 83,
		PRINT_FIXED_OUTPUT = 84,
		END_FIXED_OUTPUT = 85,
		BEGIN_ITEM_LIST = 86,
		END_ITEM_LIST = 87,
		BEGIN_TRAINING = 88,
		END_TRAINING = 89,
		GET_VAT_ENTRY = 90,
		PRINT_DUPLICATE_RECEIPT = 91,
		PRINT_PERIODIC_TOTALS_REPORT = 92,
		PRINT_POWER_LOSS_REPORT = 93,
		PRINT_REC_ITEM_VOID = 94,
		PRINT_REC_PACKAGE_ADJUSTMENT = 95,
		PRINT_REC_TAX_ID = 96,
		PRINT_REPORT = 97,
		SET_POS_ID = 98,
		SET_STORE_FISCAL_ID = 99,
		SET_VAT_TABLE = 100,
		SET_VAT_VALUE = 101,
		VERIFY_ITEM = 102,
		SET_CURRENCY = 103,
		SERIAL_WRITE = 104,
		SERIAL_READ = 105,
		CHANGE_PRINT_SIDE = 106
	}

	/// <summary>
	/// How a device is shared: not at all, by claiming and releasing it, or by opening and closing
	/// it.
	/// </summary>
	public enum DeviceSharing
	{
		None = 0,
		Claim_Release = 1,
		Open_Close = 2
	}

	/// <summary>
	/// None is the last value (14), not zero, so a default-initialized DeviceTypes field reads as
	/// DallasKey.
	/// </summary>
	public enum DeviceTypes
	{
		DallasKey = 0,
		LineDisplay = 1,
		Drawer = 2,
		KeyLock = 3,
		MSR = 4,
		Printer = 5,
		Scanner = 6,
		Scale = 7,
		ToneIndicator = 8,
		SerialDevice = 9,
		EFT = 10,
		Forecourt = 11,
		DualDisplay = 12,
		AuthenticationDevice = 13,
		None = 14
	}

	public enum FontType
	{
		Normal = 0,
		Bold = 1,
		Wide = 2,
		High = 3,
		WideHigh = 4,
		Italic = 5,
		CustomESC = 6,
		Image = 7,
		Barcode = 8
	}

	/// <summary>
	/// Zero is Fail, so an unset status reads as failure rather than success.
	/// </summary>
	public enum HWSTResponseStatus
	{
		Fail = 0,
		Success = 1,
		Unknown = 2,
		InUse = 3
	}
}
