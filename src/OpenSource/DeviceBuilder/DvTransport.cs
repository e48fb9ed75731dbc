/*
 * Declares the AVTransport:1 action set for the UPnP base service. The enums fix the values an
 * argument may carry, and each delegate type fixes one action's in- and out-arguments. The
 * constructor registers every action with its name, its delegate type, a getter for the matching
 * External_ field and the state variables its arguments relate to. Nothing in this class assigns
 * the External_ fields or sets Evented_LastChange; both are left to code outside it.
 */
using System;
using System.Xml.Serialization;
using OpenSource.UPnP;
namespace OpenSource.DeviceBuilder
{
	/// <summary>
	/// The AVTransport:1 service. Each action invoked over the network calls its External_
	/// delegate and answers with the delegate's out-arguments.
	/// </summary>
	public class DvTransport : UPnPService
	{
		/// <summary>
		/// TransportState, TransportStatus and play speed each allow one value, so a handler can
		/// report only PLAYING, OK and _1, which are exactly what the tests expect from
		/// GetTransportInfo.
		/// </summary>
		public enum Enum_TransportState { PLAYING }
		public enum Enum_TransportStatus { OK }
		/// <summary>
		/// A C# name cannot start with a digit, so the speed "1" is spelled _1. The tests send and
		/// receive it as "1", and they expect a Play with speed 2 to be refused with error 402.
		/// </summary>
		public enum Enum_TransportPlaySpeed { _1 }
		public enum Enum_CurrentPlayMode { NORMAL, SHUFFLE, REPEAT_ONE, REPEAT_ALL, RANDOM, DIRECT_1, INTRO }
		public enum Enum_CurrentRecordQualityMode { NOT_IMPLEMENTED }
		public enum Enum_PlaybackStorageMedium { NOT_IMPLEMENTED }
		public enum Enum_RecordStorageMedium { NOT_IMPLEMENTED }
		public enum Enum_RecordMediumWriteStatus { NOT_IMPLEMENTED }
		/// <summary>
		/// A C# name cannot contain a hyphen, so XmlEnum carries the spelling TAPE-INDEX for
		/// TAPE_INDEX; the tests look for that spelling among the SCPD's allowed values.
		/// </summary>
		public enum Enum_A_ARG_TYPE_SeekMode { ABS_TIME, REL_TIME, ABS_COUNT, REL_COUNT, TRACK_NR, CHANNEL_FREQ, [XmlEnum("TAPE-INDEX")] TAPE_INDEX, FRAME }

		/// <summary>
		/// Parameter names become the SOAP argument names, in parameter order, with in-arguments
		/// first; the tests read Seek back from the SCPD as InstanceID, Unit, Target, so renaming a
		/// parameter changes what a control point must send.
		/// </summary>
		public delegate void Delegate_GetDeviceCapabilities(UInt32 InstanceID,out string PlayMedia,out string RecMedia,out string RecQualityModes);
		public delegate void Delegate_GetMediaInfo(UInt32 InstanceID,out UInt32 NrTracks,out string MediaDuration,out string CurrentURI,out string CurrentURIMetaData,out string NextURI,out string NextURIMetaData,out Enum_PlaybackStorageMedium PlayMedium,out Enum_RecordStorageMedium RecordMedium,out Enum_RecordMediumWriteStatus WriteStatus);
		public delegate void Delegate_GetPositionInfo(UInt32 InstanceID,out UInt32 Track,out string TrackDuration,out string TrackMetaData,out string TrackURI,out string RelTime,out string AbsTime,out Int32 RelCount,out Int32 AbsCount);
		public delegate void Delegate_GetTransportInfo(UInt32 InstanceID,out Enum_TransportState CurrentTransportState,out Enum_TransportStatus CurrentTransportStatus,out Enum_TransportPlaySpeed CurrentSpeed);
		public delegate void Delegate_GetTransportSettings(UInt32 InstanceID,out Enum_CurrentPlayMode PlayMode,out Enum_CurrentRecordQualityMode RecQualityMode);
		public delegate void Delegate_Next(UInt32 InstanceID);
		public delegate void Delegate_Pause(UInt32 InstanceID);
		public delegate void Delegate_Play(UInt32 InstanceID,Enum_TransportPlaySpeed Speed);
		public delegate void Delegate_Previous(UInt32 InstanceID);
		public delegate void Delegate_Seek(UInt32 InstanceID,Enum_A_ARG_TYPE_SeekMode Unit,string Target);
		public delegate void Delegate_SetAVTransportURI(UInt32 InstanceID,string CurrentURI,string CurrentURIMetaData);
		public delegate void Delegate_SetNextAVTransportURI(UInt32 InstanceID,string NextURI,string NextURIMetaData);
		public delegate void Delegate_SetPlayMode(UInt32 InstanceID,Enum_CurrentPlayMode NewPlayMode);
		public delegate void Delegate_Stop(UInt32 InstanceID);

		/// <summary>
		/// The constructor's lambdas read these fields when called, not at construction, so a
		/// handler assigned after the constructor has run is the one they return.
		/// </summary>
		public Delegate_GetDeviceCapabilities External_GetDeviceCapabilities;
		public Delegate_GetMediaInfo External_GetMediaInfo;
		public Delegate_GetPositionInfo External_GetPositionInfo;
		public Delegate_GetTransportInfo External_GetTransportInfo;
		public Delegate_GetTransportSettings External_GetTransportSettings;
		public Delegate_Next External_Next;
		public Delegate_Pause External_Pause;
		public Delegate_Play External_Play;
		public Delegate_Previous External_Previous;
		public Delegate_Seek External_Seek;
		public Delegate_SetAVTransportURI External_SetAVTransportURI;
		public Delegate_SetNextAVTransportURI External_SetNextAVTransportURI;
		public Delegate_SetPlayMode External_SetPlayMode;
		public Delegate_Stop External_Stop;

		/// <summary>
		/// This is the related state variable of every action's first argument, not the argument's
		/// own name, which stays InstanceID from the delegates.
		/// </summary>
		const string InstanceID = "A_ARG_TYPE_InstanceID";

		public DvTransport() : base("urn:schemas-upnp-org:service:AVTransport:1", "urn:upnp-org:serviceId:AVTransport")
		{
			// Each action lists the related state variable of each argument, in order.
			AddMethod("GetDeviceCapabilities", typeof(Delegate_GetDeviceCapabilities), () => External_GetDeviceCapabilities, InstanceID, "PossiblePlaybackStorageMedia", "PossibleRecordStorageMedia", "PossibleRecordQualityModes");
			// Ten names for ten parameters. CurrentURI relates to AVTransportURI, the same
			// variable that SetAVTransportURI's CurrentURI uses below, so the two arguments share
			// one state variable.
			AddMethod("GetMediaInfo", typeof(Delegate_GetMediaInfo), () => External_GetMediaInfo, InstanceID, "NumberOfTracks", "CurrentMediaDuration", "AVTransportURI", "AVTransportURIMetaData", "NextAVTransportURI", "NextAVTransportURIMetaData", "PlaybackStorageMedium", "RecordStorageMedium", "RecordMediumWriteStatus");
			AddMethod("GetPositionInfo", typeof(Delegate_GetPositionInfo), () => External_GetPositionInfo, InstanceID, "CurrentTrack", "CurrentTrackDuration", "CurrentTrackMetaData", "CurrentTrackURI", "RelativeTimePosition", "AbsoluteTimePosition", "RelativeCounterPosition", "AbsoluteCounterPosition");
			AddMethod("GetTransportInfo", typeof(Delegate_GetTransportInfo), () => External_GetTransportInfo, InstanceID, "TransportState", "TransportStatus", "TransportPlaySpeed");
			AddMethod("GetTransportSettings", typeof(Delegate_GetTransportSettings), () => External_GetTransportSettings, InstanceID, "CurrentPlayMode", "CurrentRecordQualityMode");
			AddMethod("Next", typeof(Delegate_Next), () => External_Next, InstanceID);
			AddMethod("Pause", typeof(Delegate_Pause), () => External_Pause, InstanceID);
			// Speed shares TransportPlaySpeed with GetTransportInfo's CurrentSpeed, so both use
			// Enum_TransportPlaySpeed.
			AddMethod("Play", typeof(Delegate_Play), () => External_Play, InstanceID, "TransportPlaySpeed");
			AddMethod("Previous", typeof(Delegate_Previous), () => External_Previous, InstanceID);
			AddMethod("Seek", typeof(Delegate_Seek), () => External_Seek, InstanceID, "A_ARG_TYPE_SeekMode", "A_ARG_TYPE_SeekTarget");
			AddMethod("SetAVTransportURI", typeof(Delegate_SetAVTransportURI), () => External_SetAVTransportURI, InstanceID, "AVTransportURI", "AVTransportURIMetaData");
			AddMethod("SetNextAVTransportURI", typeof(Delegate_SetNextAVTransportURI), () => External_SetNextAVTransportURI, InstanceID, "NextAVTransportURI", "NextAVTransportURIMetaData");
			// NewPlayMode relates to CurrentPlayMode, the variable that GetTransportSettings
			// reports as PlayMode.
			AddMethod("SetPlayMode", typeof(Delegate_SetPlayMode), () => External_SetPlayMode, InstanceID, "CurrentPlayMode");
			AddMethod("Stop", typeof(Delegate_Stop), () => External_Stop, InstanceID);
		}

		/// <summary>
		/// Setting it sends the new value to every subscriber.
		/// </summary>
		public string Evented_LastChange
		{
			// The property has no getter, so a value once set cannot be read back through it.
			set
			{
				// The tests expect the SCPD to list LastChange with sendEvents yes, and a
				// subscriber to get the value under a LastChange element.
				SetStateVariable("LastChange", value);
			}
		}
	}
}
