/*
 * Holds the data types for an IPEX series setup: event args carrying one user attribute id with
 * its value as string, bool and ushort, receiver and transmitter device records, and video format
 * and output settings. Each RxDevice owns a volume LevelHandler that forwards level changes to its
 * Parent Arranger, so Parent must be assigned before the volume is used.
 */
using System;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using System.Collections.Generic;                                    // For List<T>
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Janus.Components;
namespace Janus.Crestron.Liberty.IPEX_Series
{
    public class UserAttributesEventArgs : EventArgs
    {
        //User attribute Id found in map file
        public string attributeId { get; set; }

        //User attribute value as a string
        public string stringAttributeValue { get; set; }

        //User attribute value as a bool
        public bool boolAttributeValue { get; set; }

        //User attribute value as a ushort
        public ushort intAttributeValue { get; set; }
    }


public class RxDevice
{
	/// <summary>
	/// JsonIgnore keeps the handler and its callbacks out of serialised device data.
	/// </summary>
	[JsonIgnore] public LevelHandler volume;
	public RxDevice(string deviceAlias, string name, string mac )
	{
		System.Text.RegularExpressions.Match m;
		Name = name;
		DeviceAlias = deviceAlias;
		Mac = mac;
	    Online=false;
		Display=false;
		isUsbEx=false;
		// Field initialisers run before this body, so the range is 0 to 100.
		volume = new LevelHandler(_outputVolumeMin, _outputVolumeMax);
		volume.FeedbackExpected = false;
		// "RX12_abc" sets Number to 12. An alias without this pattern leaves Number at 0, and
		// digits above 65535 make ushort.Parse throw.
		m = System.Text.RegularExpressions.Regex.Match(deviceAlias, @"RX(\d+)_([a-zA-Z0-9]+)");
		if (m.Success)
		{
			Number = ushort.Parse(m.Groups[1].Value);
		}
		// Sends by alias, while feedback below reports by Number; both dereference Parent.
		volume.onOutputLevelChange = (level) =>
		{
			Parent.SendVolume((ushort)level, deviceAlias);
		};
		volume.onFeedbackLevelChange = (level) =>
		{
			Parent.feedbackOutputVolume(Number);
		};


	}
	public string DeviceAlias { get; set; }
	public string Name { get; set; }
	public string Mac { get; set; }
    public bool Online{ get; set; }
	public bool Display{ get; set; }
		public ushort Number { get; set; }
	/// <summary>
	/// Not serialised, so Parent must be set again after deserialising.
	/// </summary>
	[JsonIgnore] public Arranger Parent { get; set; }
	public bool isUsbEx { get; set; }
    private int _outputVolumeMin;
    private int _outputVolumeMax = 100;

}
public class TxDevice
{
	public TxDevice(string deviceAlias, string name, string mac)
	{
		Name = name;
		DeviceAlias = deviceAlias;
		Mac = mac;
		isUsbEx = false;
	}
	public string DeviceAlias { get; set; }
	public string Name { get; set; }
	public string Mac { get; set; }
	public bool isUsbEx { get; set; }
}

public class VideoFormat
{
	public VideoFormat() { }

	public VideoFormat(ushort x, ushort y, ushort fps)
	{
		X = x;
		Y = y;
		FPS = fps;
	}
	public ushort X { get; set; }
	public ushort Y { get; set; }
	/// <summary>
	/// Nullable so a format can omit a frame rate; the parameterless constructor leaves it null.
	/// </summary>
	public ushort? FPS { get; set; }
	public string LABEL { get; set; }
}

public class OutputSetting
{
	public OutputSetting() { }

	public OutputSetting(string hdmiMode, string videoMode, string aspect, VideoFormat videoFormat)
	{
		HdmiMode = hdmiMode;
		VideoMode = videoMode;
		Aspect = aspect;
		Format = videoFormat;
	}
	public string HdmiMode { get; set; }
	public string VideoMode { get; set; }
	public string Aspect { get; set; }
	public string Resolution { get; set; }
	public VideoFormat Format { get; set; }
}
}
