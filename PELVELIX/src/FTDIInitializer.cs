/*
 * Reprograms the EEPROM of the one connected FT232R adapter so that it stops reporting a serial
 * number and carries fixed manufacturer and description strings, then returns the COM port it
 * comes back on. It counts devices, requires exactly one and checks its type, then opens it by
 * serial number. It reads, edits and writes back the EEPROM, and cycles the port to re-enumerate
 * the device. It polls until the device can be reopened, then queries its COM port.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using FTD2XX_NET;

namespace PELVELIX
{
	public class FTDIInitializer
	{
		public static string ClearSerialNumber()
		{
			FTDI dev = new FTDI();
			
			FTDI.FT_STATUS stat;
			uint devcount = 0;
			stat = dev.GetNumberOfDevices(ref devcount);
			if (stat != FTDI.FT_STATUS.FT_OK )
			{
				throw new Exception("Unable to find number of devices:" + stat.ToString() );
			}
			if (devcount == 0)
			{
				throw new Exception("No FTDI devices found.");
			}
			// Exactly one device is required, so the one-element list below always describes the
			// adapter being reprogrammed.
			if (devcount > 1)
			{
				throw new Exception("More than one FTDI device connected.");
			}
			FTDI.FT_DEVICE_INFO_NODE[] devlist = new FTDI.FT_DEVICE_INFO_NODE[1];
			stat = dev.GetDeviceList(devlist);
			if (stat != FTDI.FT_STATUS.FT_OK)
			{
				throw new Exception("Unable to get device list:" + stat.ToString() );
			}
			FTDI.FT_DEVICE_INFO_NODE nodeInfo = devlist[0];
			
			// Only the FT232R is accepted because the FT232R EEPROM structure is the one read and
			// written below.
			if (nodeInfo.Type != FTDI.FT_DEVICE.FT_DEVICE_232R)
			{
				throw new Exception("Wrong FTDI device.");
			}
			/* Open the connection on correct node*/
			stat = dev.OpenBySerialNumber( nodeInfo.SerialNumber  );
			if (stat != FTDI.FT_STATUS.FT_OK)
			{
				throw new Exception("Unable to open device:" + stat.ToString() );
			}
			
			/* Get current device EEPROM info to avoid reprogram whole structure*/
			FTDI.FT232R_EEPROM_STRUCTURE eepromInfo = new FTDI.FT232R_EEPROM_STRUCTURE();
			stat = dev.ReadFT232REEPROM(eepromInfo);
			if (stat != FTDI.FT_STATUS.FT_OK)
			{
				dev.Close();
				throw new Exception("Unable to read eeprom:" + stat.ToString() );
			}
			
			/* Change any settings. */
			eepromInfo.SerNumEnable = false;
			// The description written here is the same string that SerialComm opens the adapter
			// by.
			eepromInfo.Manufacturer = "Quatelor";
			eepromInfo.Description = "Advisor";
			
			/* Write back the eeprom settings. */
			stat = dev.WriteFT232REEPROM(eepromInfo);
			if (stat != FTDI.FT_STATUS.FT_OK)
			{
				dev.Close();
				throw new Exception("Unable to write eeprom:" + stat.ToString() );
			}
			
			// After the port cycles, the handle has to be opened again before the COM port can be
			// read.
			dev.CyclePort();
			/* Wait until the device can be opened again */
			
			do{
				
				// The device is reopened by location ID because its serial number was just
				// disabled; this retries once a second until the open succeeds.
				stat = dev.OpenByLocation(nodeInfo.LocId);
				System.Threading.Thread.Sleep(1000);
				
			}while(stat != FTDI.FT_STATUS.FT_OK );			

			string comport = string.Empty;

			stat = dev.GetCOMPort(out comport);
			if (stat != FTDI.FT_STATUS.FT_OK)
			{
				dev.Close();
				throw new Exception("Unable to get COM port:" + stat.ToString() );
			}
			dev.Close();
			return comport;
		}
	}
}
