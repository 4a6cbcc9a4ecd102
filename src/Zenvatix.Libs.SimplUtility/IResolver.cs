/*
 * Declares the lookups a resolver must offer: turning symbol and device names into integer
 * handles, reading a symbol's comment from a program file, and converting device addresses between
 * text and integers.
 */
using System.Collections.Generic;

namespace Zenvatix.Libs.SimplUtility
{
	public interface IResolver
	{
		int ResolveSymbolName(string name);
		int ResolveDeviceName(string name);
		int ResolveDeviceName(string occupyingSlotName, string name);
		string ResolveSymbolComment(string programFilePath, int symbolHandle);
		/// <summary>
		/// Callers that leave out inclObsolete pass false.
		/// </summary>
		List<int> FindCandidateDevices(string deviceName, bool inclObsolete = false);
		int FindSlotIndexForTransport(int devCode, string transport, int startSlot, out List<int> newSlotDevice);
		int AddressToInt(int devCode, string address);
		string IntToAddress(int devCode, int address);
	}
}
