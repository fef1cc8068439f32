/*
 * Holds one card's address, serial, login details and derived device status. The CardInfo
 * constructor copies only the IP and serial, and ParseStatus maps an update phase onto Status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using OBNELIN.DeviceUpdater.SPICE3.Lib;
using OBNELIN.ProductInstaller;
using DeviceStatus = OBNELIN.ProductInstaller.DeviceStatus;
using Version = OBNELIN.ProductInstaller.Version;

namespace OBNELIN.DeviceUpdater.SPICE3
{
	class CardInfoExtended
	{
		public Spice3Serial SerialNumber { get; set; }
		public int Port { get; set; }
		public IPAddress IP { get; set; }
		public Version FirmwareVersion;
		public List<IPAddress> IPs = new List<IPAddress>();

		public string Username;
		public string Password;
		public bool RequiresLogin;

		public DeviceStatus Status;

		public CardInfoExtended()
		{

		}

		public CardInfoExtended(OBNELIN.SPICE3.ClientLib.CardInfo cardInfo)
		{
			this.IP = cardInfo.IP;
			Spice3Serial x;
			// An unparsable serial leaves SerialNumber at its default without raising an error.
			if (Spice3Serial.TryParse(cardInfo.SerialNumber, out x))
			{
				this.SerialNumber = x;
			}
		}

		public void ParseStatus(UpdateStatus updateStatus)
		{
			switch (updateStatus)
			{
				case UpdateStatus.Idle:
				// A failed last update still counts as ready, so the card can be updated again.
				case UpdateStatus.LastUpdateFailed:
					Status = DeviceStatus.ReadyForUpdate;
					break;
				case UpdateStatus.Updating:
				case UpdateStatus.Finishing:
					Status = DeviceStatus.Updating;
					break;
				// Other values, such as Unknown, leave Status unchanged.
				default:
					// The rest are unhandled.
					break;
			}
		}
	}
}
