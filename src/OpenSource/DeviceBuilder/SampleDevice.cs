/*
 * Exposes a UPnP root device with one AV transport service whose remote actions are routed to
 * handler methods of this class. The constructor builds the device description and binds every
 * transport action delegate before adding the service. Start then binds the device to the first
 * suitable local IPv4 address, and Stop shuts it down. Query actions answer with fixed placeholder
 * values, while Play, Stop, Seek and the two URI setters forward to a shared PlayerController,
 * which keeps the chosen file and start offset between calls. Each handler also logs its call to
 * the console.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using OpenSource.UPnP;
namespace OpenSource.DeviceBuilder
{
	public class SampleDevice
	{
		
		UPnPDevice device;

        /// <summary>
        /// One controller serves all transport instances: the InstanceID argument of the handlers
        /// is only logged, so every instance drives the same external player process.
        /// </summary>
        private global::SampleDevice.PlayerController player = new global::SampleDevice.PlayerController();

		public SampleDevice()
		{
			device = UPnPDevice.CreateRootDevice(1800, 1.0, @"\");
			device.FriendlyName = "HS UPnP Player - " + Environment.MachineName;
			device.Manufacturer = "Zenvobex-Software";
			device.ManufacturerURL = "http://www.zenvobex-software.com";
			device.ModelName = "HS UPnP Client";
			device.ModelDescription = "UPnP Player";
			device.ModelNumber = "V1";
			device.HasPresentation = false;
			device.DeviceURN = "urn:schemas-upnp-org:device:Sample:1";

            device.favicon = UPnPSampleDevice.Properties.Resources.Zenvobex_Software_UPnP_Player;
            device.Icon = UPnPSampleDevice.Properties.Resources.icn_provider_48;

			// Each External_ field links one transport action to the matching handler below; the
			// handler's out parameters carry the values it answers with.
			DvTransport DvTransport = new DvTransport();
			DvTransport.External_GetDeviceCapabilities = new DvTransport.Delegate_GetDeviceCapabilities(this.Transport_GetDeviceCapabilities);
			DvTransport.External_GetMediaInfo = new DvTransport.Delegate_GetMediaInfo(this.Transport_GetMediaInfo);
			DvTransport.External_GetPositionInfo = new DvTransport.Delegate_GetPositionInfo(this.Transport_GetPositionInfo);
			DvTransport.External_GetTransportInfo = new DvTransport.Delegate_GetTransportInfo(this.Transport_GetTransportInfo);
			DvTransport.External_GetTransportSettings = new DvTransport.Delegate_GetTransportSettings(this.Transport_GetTransportSettings);
			DvTransport.External_Next = new DvTransport.Delegate_Next(this.Transport_Next);
			DvTransport.External_Pause = new DvTransport.Delegate_Pause(this.Transport_Pause);
			DvTransport.External_Play = new DvTransport.Delegate_Play(this.Transport_Play);
			DvTransport.External_Previous = new DvTransport.Delegate_Previous(this.Transport_Previous);
			DvTransport.External_Seek = new DvTransport.Delegate_Seek(this.Transport_Seek);
			DvTransport.External_SetAVTransportURI = new DvTransport.Delegate_SetAVTransportURI(this.Transport_SetAVTransportURI);
			DvTransport.External_SetNextAVTransportURI = new DvTransport.Delegate_SetNextAVTransportURI(this.Transport_SetNextAVTransportURI);
            DvTransport.External_SetPlayMode = new DvTransport.Delegate_SetPlayMode(this.Transport_SetPlayMode);
			DvTransport.External_Stop = new DvTransport.Delegate_Stop(this.Transport_Stop);
			device.AddService(DvTransport);

			// The evented LastChange variable is given a fixed placeholder only after the service
			// has been attached to the device.
			DvTransport.Evented_LastChange="Sample String";
		}

        public static IPAddress GetDefaultLocalIP()
        {
            try
            {
                IPAddress loopBackAdr = IPAddress.Loopback;

                // Try to get ip of interface with gateway
                foreach (NetworkInterface netiface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (netiface.OperationalStatus == OperationalStatus.Up && netiface.GetIPProperties().GatewayAddresses.Count > 0 && netiface.GetIPProperties().GatewayAddresses[0].Address.ToString() != loopBackAdr.ToString())
                    {
                        if (netiface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || netiface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            // Descriptions are lowercased first, so the two excluded names match
                            // in any letter case.
                            if (!netiface.Description.ToLower().Contains("virtualbox") && !netiface.Description.ToLower().Contains("vmware"))
                            {
                                foreach (UnicastIPAddressInformation address in netiface.GetIPProperties().UnicastAddresses)
                                {
                                    // Only IPv4 addresses are accepted; IPv6 entries are passed
                                    // over, and an interface with no IPv4 address lets the search
                                    // continue with the next interface.
                                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        System.Console.WriteLine(address.Address.ToString());
                                        return address.Address;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

		public void Advertise()
		{
			device.Advertise();
		}

		public void Start()
		{
            // If no address qualifies, ip is null and the IPEndPoint constructor throws
            // ArgumentNullException before the device starts.
            var ip = GetDefaultLocalIP();
            device.StartDevice(new IPEndPoint(ip,0));
		}

		public void Stop()
		{
			device.StopDevice();
		}

		public void Transport_GetDeviceCapabilities(UInt32 InstanceID,out string PlayMedia,out string RecMedia,out string RecQualityModes)
		{
			// Query handlers like this one fill every out parameter with fixed values; none of
			// them reflects the real player state.
			PlayMedia = "Sample String";
			RecMedia = "Sample String";
			RecQualityModes = "Sample String";

            System.Console.WriteLine("Transport_GetDeviceCapabilities(" + InstanceID.ToString() + ")");
		}
		public void Transport_GetMediaInfo(UInt32 InstanceID,out UInt32 NrTracks,out string MediaDuration,out string CurrentURI,out string CurrentURIMetaData,out string NextURI,out string NextURIMetaData,out DvTransport.Enum_PlaybackStorageMedium PlayMedium,out DvTransport.Enum_RecordStorageMedium RecordMedium,out DvTransport.Enum_RecordMediumWriteStatus WriteStatus)
		{
			NrTracks = 0;
			MediaDuration = "Sample String";
			CurrentURI = "Sample String";
			CurrentURIMetaData = "Sample String";
			NextURI = "Sample String";
			NextURIMetaData = "Sample String";
			PlayMedium = DvTransport.Enum_PlaybackStorageMedium.NOT_IMPLEMENTED;
			RecordMedium = DvTransport.Enum_RecordStorageMedium.NOT_IMPLEMENTED;
			WriteStatus = DvTransport.Enum_RecordMediumWriteStatus.NOT_IMPLEMENTED;

            System.Console.WriteLine("Transport_GetMediaInfo(" + InstanceID.ToString() + ")");
		}
		public void Transport_GetPositionInfo(UInt32 InstanceID,out UInt32 Track,out string TrackDuration,out string TrackMetaData,out string TrackURI,out string RelTime,out string AbsTime,out Int32 RelCount,out Int32 AbsCount)
		{
			Track = 0;
			TrackDuration = "Sample String";
			TrackMetaData = "Sample String";
			TrackURI = "Sample String";
			// Positions are fixed at 17:00:00 and do not follow the seek offset stored in the
			// player.
			RelTime = "17:00:00";
			AbsTime = "17:00:00";
			RelCount = 0;
			AbsCount = 0;

            System.Console.WriteLine("Transport_GetPositionInfo(" + InstanceID.ToString() + ")");
		}
		public void Transport_GetTransportInfo(UInt32 InstanceID,out DvTransport.Enum_TransportState CurrentTransportState,out DvTransport.Enum_TransportStatus CurrentTransportStatus,out DvTransport.Enum_TransportPlaySpeed CurrentSpeed)
		{
			// Reports PLAYING at normal speed on every call, even before any Play or after Stop.
			CurrentTransportState = DvTransport.Enum_TransportState.PLAYING;
			CurrentTransportStatus = DvTransport.Enum_TransportStatus.OK;
			CurrentSpeed = DvTransport.Enum_TransportPlaySpeed._1;

            System.Console.WriteLine("Transport_GetTransportInfo(" + InstanceID.ToString() + ")");
		}
		public void Transport_GetTransportSettings(UInt32 InstanceID,out DvTransport.Enum_CurrentPlayMode PlayMode,out DvTransport.Enum_CurrentRecordQualityMode RecQualityMode)
		{
			PlayMode = DvTransport.Enum_CurrentPlayMode.NORMAL;
			RecQualityMode = DvTransport.Enum_CurrentRecordQualityMode.NOT_IMPLEMENTED;

            System.Console.WriteLine("Transport_GetTransportSettings(" + InstanceID.ToString() + ")");
		}
		public void Transport_Next(UInt32 InstanceID)
		{
            System.Console.WriteLine("Transport_Next(" + InstanceID.ToString() + ")");
		}
		public void Transport_Pause(UInt32 InstanceID)
		{
            System.Console.WriteLine("Transport_Pause(" + InstanceID.ToString() + ")");
		}
		public void Transport_Play(UInt32 InstanceID,DvTransport.Enum_TransportPlaySpeed Speed)
		{
            // Speed is only logged. Play restarts the external player from the stored file and
            // offset, and does nothing while no URI has been set.
            System.Console.WriteLine("Transport_Play(" + InstanceID.ToString() + Speed.ToString() + ")");

            player.Play();
		}
		public void Transport_Previous(UInt32 InstanceID)
		{
            System.Console.WriteLine("Transport_Previous(" + InstanceID.ToString() + ")");
		}
		public void Transport_Seek(UInt32 InstanceID,DvTransport.Enum_A_ARG_TYPE_SeekMode Unit,string Target)
		{
            System.Console.WriteLine("Transport_Seek(" + InstanceID.ToString() + Unit.ToString() + Target.ToString() + ")");

            // Only REL_TIME seeks are applied, and they do not move a running player: the target,
            // for example "0:01:30", is stored as the start offset for the next Play. Other seek
            // units are only logged.
            if (Unit == DvTransport.Enum_A_ARG_TYPE_SeekMode.REL_TIME)
            {
                player.SeekPosition(Target);
            }
		}
		public void Transport_SetAVTransportURI(UInt32 InstanceID,string CurrentURI,string CurrentURIMetaData)
		{
            System.Console.WriteLine("Transport_SetAVTransportURI(" + InstanceID.ToString() + CurrentURI.ToString() + CurrentURIMetaData.ToString() + ")");

            // Only the URI is kept; the metadata is logged and dropped. The new file takes effect
            // on the next Play.
            player.SetNewFile(CurrentURI);
		}
		public void Transport_SetNextAVTransportURI(UInt32 InstanceID,string NextURI,string NextURIMetaData)
		{
            System.Console.WriteLine("Transport_SetNextAVTransportURI(" + InstanceID.ToString() + NextURI.ToString() + NextURIMetaData.ToString() + ")");

            // The next URI is stored in the same slot as the current URI, so it replaces the file
            // that the next Play opens rather than queuing after it.
            player.SetNewFile(NextURI);
		}
		public void Transport_SetPlayMode(UInt32 InstanceID,DvTransport.Enum_CurrentPlayMode NewPlayMode)
		{
            // The play mode is only logged; GetTransportSettings keeps reporting NORMAL.
            System.Console.WriteLine("Transport_SetPlayMode(" + InstanceID.ToString() + NewPlayMode.ToString() + ")");
        }
		public void Transport_Stop(UInt32 InstanceID)
		{
            System.Console.WriteLine("Transport_Stop(" + InstanceID.ToString() + ")");

            // The stored file and offset remain after Stop, so a later Play starts the same file
            // again.
            player.Stop();
		}		
	}
}
