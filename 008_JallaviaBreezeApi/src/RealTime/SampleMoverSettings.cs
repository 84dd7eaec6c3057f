/*
 * Loads sample-mover settings from an XML file and drives the motor moves that take a white
 * reference. The outer class keeps the file's last write time, so Reload parses again only when it
 * changes, then passes the first "sampleMovers" element to MoverSettings. MoverSettings reads the
 * "selected" attribute and builds one MovSetting per child element whose name matches a Setting
 * member. MovSetting reads the common motion fields from child elements and routes any other
 * element through ParseIntoArguments. The subclasses find their motors by name and call
 * ExecuteTakeWhiteReference, which either captures at one fixed position or runs a motor scan
 * while a background task captures.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Jallavia.Breeze.Api.Util;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.XmlProperties;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using NLog;

namespace Jallavia.Breeze.Api.RealTime;

public partial class SampleMoverSettings
{
	private readonly string? _workspacePath;
	private readonly string? _filePath;
	
	/// <summary>
	/// With no file path, Reload returns at once and Settings keeps its empty default
	/// MoverSettings.
	/// </summary>
	public SampleMoverSettings()
	{
	}

	/// <summary>
	/// Loads immediately through Reload; workspacePath is kept and passed to every MoverSettings
	/// built later.
	/// </summary>
	public SampleMoverSettings(string filePath, string? workspacePath = null)
	{
		_filePath = filePath;
		_workspacePath = workspacePath;
		Reload();
	}

	/// <summary>
	/// Reparses only when the file's last write time differs from _modification, which starts at
	/// DateTime's default value, so the first call with a real timestamp always parses.
	/// </summary>
	public SampleMoverSettings Reload()
	{
		if (_filePath == null)
		{
			return this;
		}

		var modification = File.GetLastWriteTime(_filePath);
		if (modification == _modification)
		{
			// Identical file modification date. No need to update the data.
			return this;
		}

		// The timestamp is stored before parsing, so if parsing throws, a later Reload on the
		// unchanged file returns without trying again.
		_modification = modification;
		var rootNode = XmlParserHelper.ParseXmlRootFromFile(_filePath, new[] { "root" });
		return LoadSampleMovers(rootNode);
	}

	/// <summary>
	/// Only the first "sampleMovers" element is used. If there is none, Settings keeps its previous
	/// value rather than being reset. Returns this so calls can be chained.
	/// </summary>
	public SampleMoverSettings LoadSampleMovers(XmlNode rootNode)
	{
		var sampleMover = XmlParserHelper.GetNodeList(rootNode, "sampleMovers");
		if (sampleMover.Count > 0)
		{
			Settings = new MoverSettings(sampleMover[0], _workspacePath);
		}

		return this;
	}

	private DateTime _modification;
	
	/// <summary>
	/// Replaced as a whole on each load that finds a "sampleMovers" element, so callers holding the
	/// old instance keep the old data.
	/// </summary>
	public MoverSettings Settings = new();

	public sealed class MoverSettings
	{

		public MoverSettings()
		{
		}

		/// <summary>
		/// An unmatched "selected" value gives Setting.None, so SelectedMover is null. Child
		/// elements, and text or comment nodes, whose names match no mover type are skipped. If two
		/// children have the same type, both are kept and GetMover returns the first.
		/// </summary>
		public MoverSettings(XmlNode node, string? workspacePath)
		{
			SelectedMoverSetting = ParseSetting(XmlParserHelper.GetAttribute(node, "selected"));
			_movers.Clear();

			foreach (var child in node.ChildNodes)
			{
				var childTyped = (XmlNode)child;
				_logger.Trace("Parsing: " + childTyped.LocalName);
				var mover = ParseMover(childTyped, workspacePath);
				if (mover == null)
				{
					continue;
				}

				_movers.Add(mover);
			}
		}

		public Setting SelectedMoverSetting { get; set; }

		/// <summary>
		/// Computed on each access by a linear search, so it reflects any change to the Movers
		/// list.
		/// </summary>
		public MovSetting? SelectedMover
		{
			get { return GetMover(SelectedMoverSetting); }
		}

		private static MovSetting? ParseMover(XmlNode node, string? workspacePath)
		{
			var nodeSetting = ParseSetting(node.Name);
			return nodeSetting switch
			{
				Setting.zalneTiaStepperTable => new ZalneTiaSetting(node),
				Setting.cameraIndexSampleMover => new CameraIndexSampleMoverSetting(node),
				Setting.None => null,
				_ => null
			};
		}

		/// <summary>
		/// Compares each enum member name with nodeName through StringHelper.EqualsIgnoreCase and
		/// returns the first match; no match gives None.
		/// </summary>
		private static Setting ParseSetting(string nodeName)
		{
			var all = Enum.GetValues<Setting>();
			
			foreach (var a in all)
			{
				if (StringHelper.EqualsIgnoreCase(a.ToString(), nodeName))
				{
					return a;
				}
			}
			return Setting.None;
		}

		/// <summary>
		/// Returns the first mover whose Name equals setting. Asking for None finds nothing,
		/// because both subclasses shown report a fixed, non-None Name.
		/// </summary>
		public MovSetting? GetMover(Setting setting)
		{
			foreach (var mover in _movers)
			{
				if (mover.Name.Equals(setting))
				{
					return mover;
				}
			}

			return null;
		}

		/// <summary>
		/// Exposes the live list rather than a copy, so changes by callers affect GetMover and
		/// SelectedMover.
		/// </summary>
		public List<MovSetting> Movers => _movers;

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private readonly List<MovSetting> _movers = new();
	}

	/// <summary>
	/// Member names double as XML element names and as values of the "selected" attribute, through
	/// ParseSetting.
	/// </summary>
	public enum Setting
	{
		None,
		zalneTiaStepperTable,
		cameraIndexSampleMover
	}

	public abstract partial class MovSetting
	{
		/// <summary>
		/// Parse runs before any derived constructor body. An override of ParseIntoArguments
		/// therefore sees field initializers applied, but not values assigned in the derived
		/// constructor.
		/// </summary>
		protected MovSetting(XmlNode node)
		{
			Parse(node);
		}

		public string? Type { get; private set; }

		public virtual Dictionary<string, string> Arguments => _arguments;

		public float WhiteRefLocation { get; private set; }
		public float WhiteRefLength { get; private set; }
		public float StartLocation { get; private set; }
		public float SampleLocation { get; private set; }
		public bool UseWhiteRefLocation { get; private set; }
		public float MovementSpeed { get; private set; }
		public string? HomingDirection { get; private set; }

		/// <summary>
		/// Element names are matched case-insensitively, and a repeated element overwrites the
		/// earlier value. Boolean.Parse throws on any text other than true or false. Every
		/// unmatched child node, including text nodes, is passed to ParseIntoArguments.
		/// </summary>
		private void Parse(XmlNode node)
		{
			foreach (XmlNode child in node.ChildNodes)
			{
				var name = child.Name;

				if (name.Equals("moverType", StringComparison.CurrentCultureIgnoreCase))
				{
					Type = child.InnerText;
				}
				else if (name.Equals("whiteRefLocation", StringComparison.CurrentCultureIgnoreCase))
				{
					WhiteRefLocation = GetNumber(child);
				}
				else if (name.Equals("whiteRefLength", StringComparison.CurrentCultureIgnoreCase))
				{
					WhiteRefLength = GetNumber(child);
				}
				else if (name.Equals("startLocation", StringComparison.CurrentCultureIgnoreCase))
				{
					StartLocation = GetNumber(child);
				}
				else if (name.Equals("sampleLocation", StringComparison.CurrentCultureIgnoreCase))
				{
					SampleLocation = GetNumber(child);
				}
				else if (name.Equals("useWhiteRefLocation", StringComparison.CurrentCultureIgnoreCase))
				{
					UseWhiteRefLocation = Boolean.Parse(child.InnerText);
				}
				else if (name.Equals("movementSpeed", StringComparison.CurrentCultureIgnoreCase))
				{
					MovementSpeed = GetNumber(child);
				}
				else if (name.Equals("homingDirection", StringComparison.CurrentCultureIgnoreCase))
				{
					HomingDirection = child.InnerText;
				}
				else
				{
					ParseIntoArguments(_arguments, name, child.InnerText, child.Attributes);
				}
			}
		}

		/// <summary>
		/// The base version stores a value only when the element name is a key of _keyValuePairs,
		/// under the mapped key; otherwise the value is dropped. It ignores attributes.
		/// </summary>
		protected virtual void ParseIntoArguments(Dictionary<string, string> argsDictionary, string name, string value, XmlAttributeCollection? attributes)
		{
			if (_keyValuePairs.TryGetValue(name, out var setting))
			{
				argsDictionary[setting] = value;
			}
		}

		private readonly Dictionary<string, string> _keyValuePairs = new(StringComparer.CurrentCultureIgnoreCase);
		
		public abstract string DeviceName { get; }
		
		public abstract Setting Name { get; }
		
		public abstract void InitializeMotors(CommandArgs args,
			Action<CommandArgs, string> initializeMotorFunc, List<ICamera>? cameras);

		public abstract WhiteReference? TakeWhiteReference(
			IBreezeProgress progress, 
			ICamera camera,
			Func<WhiteReference?> takeWhiteReferenceFunc);

		private readonly Dictionary<string, string> _arguments = new();

		/// <summary>
		/// The TakeWhiteReference implementations search this list by motor name, so it must hold
		/// the drivers before a white reference is taken.
		/// </summary>
		public List<MotorDriver> Motors = new();
		
		protected internal virtual float GetNumber(XmlNode child)
		{
			return RtDataFormat.ToNumberFloat(child.InnerText);
		}
		
		[GeneratedRegex(@"[^a-zA-Z0-9.\-_]")]
		private static partial Regex XmlNameRegex();

		/// <summary>
		/// Returns null without moving anything if activeMotor is null. The lift is raised only for
		/// the dedicated white-reference motor, and the finally block lowers it again. If the
		/// capture throws, the return move is skipped but the lift is still lowered. Every move
		/// uses a 30-second timeout.
		/// </summary>
		protected WhiteReference? ExecuteTakeWhiteReference(
			IBreezeProgress progress, ICamera camera, 
			Func<WhiteReference?> takeWhiteReferenceFunc, MotorDriver? activeMotor,
			MotorDriver? whiteLiftMotor = null, bool isWhiteRefMotor = false)
		{
			if (activeMotor == null)
				return null;

			WhiteReference? whiteRef = null;

			// Save current motor position so we can return to it after scanning.
			var origPosition = activeMotor.Position;

			try
			{
				// Some Hardware need to turn on the white reference lift. 
				if (isWhiteRefMotor && whiteLiftMotor != null)
				{
					whiteLiftMotor.Move(1, MotorDriveMode.Absolute, MotorDirection.Positive, MovementSpeed, new Time.Seconds(30));
				}

				// If the white reference have no scan length then it should be capture on one single position. Otherwise
				// the motor needs to be scanned with the camera.
				if (WhiteRefLength <= 0)
				{
					activeMotor.Move(WhiteRefLocation, MotorDriveMode.Absolute, MotorDirection.Positive, MovementSpeed, new Time.Seconds(30));
					whiteRef = takeWhiteReferenceFunc();
					// The dedicated white-reference motor goes back to 0; any other motor returns
					// to the position it had before.
					activeMotor.Move(isWhiteRefMotor ? 0 : origPosition, MotorDriveMode.Absolute,
						MotorDirection.Positive, MovementSpeed, new Time.Seconds(30));
				}
				else
				{
					whiteRef = ExecuteWhiteRefScanDirect(activeMotor, camera, progress, takeWhiteReferenceFunc);
					activeMotor.Move(isWhiteRefMotor ? 0 : origPosition, MotorDriveMode.Absolute, MotorDirection.Positive,
						MovementSpeed, new Time.Seconds(30));
				}
			}
			finally
			{
				// Always lower the white reference lift if it was raised, even if an exception was thrown.
				if (isWhiteRefMotor && whiteLiftMotor != null)
				{
					whiteLiftMotor.Move(0, MotorDriveMode.Absolute, MotorDirection.Negative, MovementSpeed, new Time.Seconds(30));
				}
			}

			return whiteRef;
		}

		/// <summary>
		/// Scans the specified motor over the white reference and takes the white reference
		/// measurement while the motor moves.
		/// The caller is responsible for moving back to the original position afterwards.
		/// </summary>
		protected WhiteReference? ExecuteWhiteRefScanDirect(MotorDriver motor, ICamera camera, IBreezeProgress progress,
			Func<WhiteReference?> takeWhiteReferenceFunc)
		{
			WhiteReference? result = null;
			Exception? captureException = null;
			// Reset to Idle so that the ScanDto callbacks can move the state to Scan and then to
			// Stopped.
			motor.State = MotorDriver.ScanState.Idle;

			// Takes the larger of the motor's default timeout and five times the travel time over
			// WhiteRefLength. A 4 s travel gives 20 s, unless the motor default is larger.
			var scanTimeout = Time.Max(motor.DefaultScanTimeOut,
				new LengthMillimeter(WhiteRefLength)
					.TimeToTravel(new Speed(MovementSpeed))
					.Multiplied(5));

			var waitCaptureFinished = new ManualResetEventSlim(false);
			// The capture starts before the scan so it is waiting for frames. Its exception is
			// stored and rethrown on the calling thread, and the event is set in finally so the
			// wait below cannot miss a failed capture.
			_ = Task.Run(() =>
			{
				try
				{
					result = takeWhiteReferenceFunc();
				}
				catch (Exception e)
				{
					captureException = e;
				}
				finally
				{
					waitCaptureFinished.Set();
				}
			});

			camera.WaitUntilIgnoredFrames();

			motor.PreCaptureWarmup(progress, camera);
			camera.SetMotorForScan(motor);
			try
			{
				// The second length adds the motor's ScanMargin to WhiteRefLength, so a length of
				// 40 and a margin of 5 give 45. The first callback stops ignoring camera frames.
				// Without a camera override, the frame count is 100.
				var scan = new MotorDriver.ScanDto("WhiteReference",
					WhiteRefLocation,
					WhiteRefLength + motor.ScanMargin,
					WhiteRefLength,
					MovementSpeed, MovementSpeed, MovementSpeed,
					() =>
					{
						camera.StopIgnoringFrames();
						motor.State = MotorDriver.ScanState.Scan;
					},
					() => { motor.State = MotorDriver.ScanState.Stopped; },
					scanTimeout,
					new[] { camera.CameraId },
					null, null, progress,
					new[] { camera.WhiteReferenceFrameCountOverride.GetValueOrDefault(100) },
					false);
				motor.Scan(scan);
				
				// Wait for white reference to be taken.
				waitCaptureFinished.Wait(camera.TimeOut(
					camera.WhiteReferenceFrameCountOverride.GetValueOrDefault(100), false).TimeSpan, progress.Token);
				// A timeout does not throw: Wait returns false and the method returns whatever
				// result holds, which is null if the capture has not finished. Cancelling through
				// progress.Token throws instead.
				if (captureException != null)
				{
					throw captureException;
				}
			}
			finally
			{
				// Unbinds the motor from the camera even when the scan or the capture fails.
				camera.SetMotorForScan(null);
			}

			return result;
		}
	}
	
	public class ZalneTiaSetting: MovSetting
	{
		public ZalneTiaSetting(XmlNode node): base(node)
		{
		}
		
		public override Setting Name => Setting.zalneTiaStepperTable;
		
		public override string DeviceName => "zalneTiaStepperTable";
		
		/// <summary>
		/// Adds SetFilePath from the camera named ZalneTiaCamera only when the arguments lack it.
		/// It then initializes every name in MotorNames, in list order.
		/// </summary>
		public override void InitializeMotors(CommandArgs args, 
			Action<CommandArgs, string> initializeMotorFunc, List<ICamera>? cameras)
		{
			// Automatically set the file path in the ZalneTia camera if not specified in the sample mover settings.
			if (!args.Contains("SetFilePath") && cameras != null)
			{
				var zalneTiaCamera = cameras.FirstOrDefault(c => StringHelper.EqualsIgnoreCase(c.DeviceName, "ZalneTiaCamera"));
				if (zalneTiaCamera != null)
				{
					args.Add("SetFilePath", zalneTiaCamera.SetFilePath);
				}
			}

			// Initialize all ZalneTia motors that need to be active during acquisition
			foreach (string motorName in MotorNames)
			{
				initializeMotorFunc(args, motorName);
			}
		}

		public override WhiteReference? TakeWhiteReference(
			IBreezeProgress progress, 
			ICamera camera,
			Func<WhiteReference?> takeWhiteReferenceFunc)
		{
			var whiteRefMotor = Motors.FirstOrDefault(m => StringHelper.EqualsIgnoreCase(m.GetName(), "ZalneTia White Reference"));
			var table = Motors.FirstOrDefault(m => StringHelper.EqualsIgnoreCase(m.GetName(), "ZalneTia Stepper Table"));
			var lift = Motors.FirstOrDefault(m => StringHelper.EqualsIgnoreCase(m.GetName(), "ZalneTia Camera Lift"));
			// Prefers the dedicated white-reference motor and falls back to the stepper table. If
			// neither exists, active is null, so the isWhiteRefMotor flag has no effect because
			// ExecuteTakeWhiteReference returns null at once.
			var active = whiteRefMotor ?? table;

			bool isWhiteRefMotor = active == whiteRefMotor;

			return ExecuteTakeWhiteReference(progress, camera, 
				takeWhiteReferenceFunc, 
				active,
				lift, isWhiteRefMotor);
		}
		
		public static readonly List<string> MotorNames =
		[
			"ZalneTiaStepperTableMotor",
			"ZalneTiaFocusMotor",
			"ZalneTiaWhiteReferenceMotor",
			"ZalneTiaCameraLiftModbusMotor",
			"ZalneTiaCameraLiftMotor"
		];
	}
	
	public class CameraIndexSampleMoverSetting: MovSetting
	{
		public CameraIndexSampleMoverSetting(XmlNode node): base(node)
		{
		}
		
		public override Setting Name => Setting.cameraIndexSampleMover;
		
		public override string DeviceName => "cameraIndexSampleMover";
		
		public override void InitializeMotors(CommandArgs args, 
			Action<CommandArgs, string> initializeMotorFunc, List<ICamera>? cameras)
		{
			initializeMotorFunc(args, "CameraIndexSampleMover");
		}

		public override WhiteReference? TakeWhiteReference(
			IBreezeProgress progress, 
			ICamera camera,
			Func<WhiteReference?> takeWhiteReferenceFunc)
		{
			// Uses the motor with this name or, failing that, the first motor. With an empty list
			// it takes no white reference. There is no lift, and the motor returns to its original
			// position.
			var active = Motors.FirstOrDefault(m => StringHelper.EqualsIgnoreCase(m.GetName(), "CameraIndexSampleMover")) 
				?? Motors.FirstOrDefault();

			return ExecuteTakeWhiteReference(progress, camera,
				takeWhiteReferenceFunc, 
				active);
		}
	}
}
