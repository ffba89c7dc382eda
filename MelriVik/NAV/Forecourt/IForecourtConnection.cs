/*
 * Declares how a host drives a forecourt manager application. LoadConfig takes an XmlNode setup
 * and OpenForecourt reports success as bool. The three transaction calls pass their data as
 * strings, and both events carry strings. The Last* getters expose the latest error text,
 * exception and warning.
 */
using System;
using System.Xml;

namespace MelriVik.NAV.Forecourt
{
	public delegate void DebugMessageEvent(object sender, string message);

	public delegate void ForecourtManagerEvent(object sender, string xml);

	/// <summary>
	/// Connection to a forecourt manager application
	/// </summary>
	public interface IForecourtConnection
	{
		string ForecourtTerminalID { get; set; }

		string LastErrorMessage { get; }

		Exception LastException { get; }

		string LastWarningMessage { get; }

		bool LoadConfig(XmlNode forecourtSetup);

		bool OpenForecourt();

		void Unload();

		void DisableUI();

		void EnableUI();

		void DisableApplication();

		void EnableApplication();

		void CloseForecourtManager();

		void FuellingPointTransactionUnlock(string transData);

		void FuellingPointTransactionClear(string transData);

		void PrepayReserve(string transData);

		event DebugMessageEvent OnDebugMessage;

		event ForecourtManagerEvent OnForecourtManagerEvent;
	}
}
