using DorleMex.Peak.API.Core.Nodes;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device.Devices.Cameras;
using static Jallavia.Hardware.Device.Devices.Cameras.Camera;
using Exception = System.Exception;
using Math = System.Math;

namespace Jallavia.Hardware.IDS;

/// <summary>
/// Service for setting and getting values from a node map
/// </summary>
public class NodeMapService : INodeMapService
{
	private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

	private readonly IDSCamera idsCamera;

	/// <summary>
	/// NodeMap is set separately through its initializer. Every lookup assumes it is non-null.
	/// </summary>
	public NodeMapService(IDSCamera camera) => idsCamera = camera;

	/// <summary>
	/// Node map of camera
	/// </summary>
	public DorleMex.Peak.API.Core.NodeMap NodeMap { get; init; }

	/// <summary>
	/// Sets value based on type of an integer or float node
	/// </summary>
	private static void SetValue(FloatNode node, float value)
	{
		try
		{
			node?.SetValue(value);
		}
		catch (Exception ex) when (ex.Message.Contains("PEAK_RETURN_CODE_INVALID_HANDLE"))
		{
			throw;
		}
		catch (Exception)
		{
			// Set value to truncated float based on increment to the nearest acceptable increment
			var incrementValue = node is not null && node.IncrementType() == NodeIncrementType.FixedIncrement ? node.Increment() : value;

			// Snaps down to a multiple of the fixed increment, then clamps into [Minimum,
			// Maximum]. Example: value 10.7, increment 0.5, range 1..8 gives 10.5, clamped to 8.
			// Without a fixed increment, value % value is zero when value is nonzero, so the value
			// is only clamped.
			node?.SetValue(Math.Max(Math.Min(incrementValue == 0 ? value : value - value % incrementValue, node.Maximum()), node.Minimum()));
		}
	}

	/// <summary>
	/// Sets value based on type of an integer or float node
	/// </summary>
	private static void SetValue(IntegerNode node, float value)
	{
		// With a fixed increment, 13 and increment 4 give 12 before clamping. Without one, the
		// value itself is the modulus and is only clamped. The cast to int truncates any fraction.
		var inc = node is not null && node.IncrementType() == NodeIncrementType.FixedIncrement ? node.Increment() : value;

		node?.SetValue((int)Math.Max(Math.Min(inc == 0 ? value : value - value % inc, node.Maximum()), node.Minimum()));
	}

	/// <summary>
	/// Sets value of boolean node
	/// </summary>
	private static void SetValue(BooleanNode node, bool value) => node?.SetValue(value);

	/// <summary>
	/// Sets value of a node map
	/// </summary>
	public void SetValue(string nodeName, float value)
	{
		SafeWrapNodeSetAction(() => SetValue(FindNode<FloatNode>(nodeName), value), nodeName);
	}

	/// <summary>
	/// Sets value of a node map
	/// </summary>
	public void SetValue(string nodeName, bool value)
	{
		SafeWrapNodeSetAction(() => SetValue(FindNode<BooleanNode>(nodeName), value), nodeName);
	}

	private void SetNewNodeMap()
	{
		Logger.Warn("PEAK_RETURN_CODE_INVALID_HANDLE - Reinitializing");
		idsCamera.ReInitialize();
	}

	/// <summary>
	/// Sets value of a enum in a node map if access status is read only or read/write
	/// </summary>
	public void SetValue(string nodeName, string enumValue)
	{
		try
		{
			var status = FindNode<EnumerationNode>(nodeName).AccessStatus();

			if (status is NodeAccessStatus.ReadOnly or NodeAccessStatus.ReadWrite)
			{
				FindNode<EnumerationNode>(nodeName).SetCurrentEntry(enumValue);
			}
		}
		catch (Exception ex) when (ex.Message.Contains("PEAK_RETURN_CODE_INVALID_HANDLE"))
		{
			SetNewNodeMap();
			var status = FindNode<EnumerationNode>(nodeName).AccessStatus();

			if (status is NodeAccessStatus.ReadOnly or NodeAccessStatus.ReadWrite)
			{
				FindNode<EnumerationNode>(nodeName).SetCurrentEntry(enumValue);
			}
		}
		catch (Exception)
		{
			Logger.Error("Error getting value for " + nodeName);
			throw;
		}
	}

	/// <summary>
	/// Finds the requested node in the node map
	/// </summary>
	private T FindNode<T>(string nodeName, bool isRetry = false)
		where T : Node
	{
		try
		{
			if (NodeMap.HasNode(nodeName))
			{
				return NodeMap.FindNode<T>(nodeName);
			}

			throw new CodedException(CodedMessage.IDSError, "Could not find node: " + nodeName);
		}
		catch (Exception ex) when (ex.Message.Contains("PEAK_RETURN_CODE_INVALID_HANDLE") && !isRetry)
		{
			SetNewNodeMap();
			return FindNode<T>(nodeName, isRetry: true);
		}
		catch (Exception)
		{
			Logger.Error("Error getting value for " + nodeName);
			throw;
		}
	}

	/// <summary>
	/// Sets value using node's maximum value
	/// </summary>
	public void SetValueMaximum(string nodeName)
	{
		// Nodes that are neither integer nor float are left unchanged without any error.
		var node = FindNode<Node>(nodeName);

		if (node.Type() is NodeType.IntegerNode)
		{
			var max = FindNode<IntegerNode>(nodeName).Maximum();
			FindNode<IntegerNode>(nodeName).SetValue(max);
		}
		else if (node.Type() is NodeType.FloatNode)
		{
			var max = FindNode<FloatNode>(nodeName).Maximum();
			FindNode<FloatNode>(nodeName).SetValue(max);
		}
	}

	/// <summary>
	/// Sets value of a node map
	/// </summary>
	public void SetValue(string nodeName, int value)
	{
		SafeWrapNodeSetAction(() => SetValue(FindNode<IntegerNode>(nodeName), value), nodeName);
	}

	/// <summary>
	/// Executes a command in the node map
	/// </summary>
	public void ExecuteCommand(string commandNodeName)
	{
		SafeWrapNodeSetAction(() =>
		{
			// Waiting for completion keeps a later read or write from seeing state from before the
			// command.
			FindNode<CommandNode>(commandNodeName).Execute();
			FindNode<CommandNode>(commandNodeName).WaitUntilDone();
		}, commandNodeName);
	}

	private void SafeWrapNodeSetAction(System.Action action, string nodeName)
	{
		try
		{
			action();
		}
		catch (Exception ex) when (ex.Message.Contains("PEAK_RETURN_CODE_INVALID_HANDLE"))
		{
			// The retry runs only once and sits outside the try, so a second failure reaches the
			// caller without logging or another reinitialize.
			SetNewNodeMap();
			action();
		}
		catch (Exception)
		{
			Logger.Error($"Error Set Action for {nodeName}");
			throw;
		}
	}

	/// <summary>
	/// Gets the integer value from node map
	/// </summary>
	public int GetValueInt(string nodeName)
	{
		return SafeWrapNodeGetAction(() => (int)FindNode<IntegerNode>(nodeName).Value(), nodeName);
	}

	/// <summary>
	/// Gets the long value from node map
	/// </summary>
	public long GetValueLong(string nodeName)
	{
		return SafeWrapNodeGetAction(() => FindNode<IntegerNode>(nodeName).Value(), nodeName);
	}

	/// <summary>
	/// Gets the float value from node map
	/// </summary>
	public float GetValueFloat(string nodeName)
	{
		return (float)SafeWrapNodeGetAction(() =>  FindNode<FloatNode>(nodeName).Value(), nodeName);
	}

	/// <summary>
	/// Gets the string value from the node map
	/// </summary>
	public string GetValueString(string nodeName)
	{
		return SafeWrapNodeGetAction(() => FindNode<StringNode>(nodeName).Value(), nodeName);
	}
	
	/// <summary>
	/// Gets the boolean value from the node map
	/// </summary>
	public bool GetValueBool(string nodeName)
	{
		return SafeWrapNodeGetAction(() => FindNode<BooleanNode>(nodeName).Value(), nodeName);
	}

	/// <summary>
	/// Gets current from the node map
	/// </summary>
	public string GetCurrentEnumValue(string nodeName)
	{
		return SafeWrapNodeGetAction(() => FindNode<EnumerationNode>(nodeName).CurrentEntry().SymbolicValue(), nodeName);
	}

	private T SafeWrapNodeGetAction<T>(System.Func<T> action, string nodeName)
	{
		try
		{
			return action();
		}
		catch (Exception ex) when (ex.Message.Contains("PEAK_RETURN_CODE_INVALID_HANDLE"))
		{
			// After reinitializing, the same delegate runs again. FindNode is inside it, so the
			// node is looked up from scratch rather than through the stale handle.
			SetNewNodeMap();
			return action();
		}
		catch (Exception ex) when (ex.Message.Contains("PEAK_RETURN_CODE_IO"))
		{
			Logger.Error("Error getting value for " + nodeName);

			throw new CodedException(CodedMessage.IDSError, $"Could not get value for {nodeName}");
		}
		catch (Exception)
		{
			Logger.Error("Error getting value for " + nodeName);
			throw;
		}
	}

	/// <summary>
	/// Gets the datatype of a prop by checking if it's available and the access status
	/// </summary>
	public DataTypeSettings GetDataTypeSettings(string propName)
	{
		return GetDataTypeSettings(propName, false);
	}
	
	/// <summary>
	/// If a node exists in the node map
	/// </summary>
	public bool HasNode(string nodeName)
	{
		// Any error, including a stale handle, is read as "not present" and no reinitialize is
		// attempted.
		try
		{
			return NodeMap.HasNode(nodeName);
		}
		catch
		{
			// ignored
		}

		return false;
	}

	private DataTypeSettings GetDataTypeSettings(string propName, bool isRetry)
	{
		Node node;
		
		try
		{
			// Gain channels are not separate nodes. The selector is set first, so the limits read
			// from "Gain" belong to the requested channel. Reading "Gain" first would return
			// whichever channel was selected before.
			if (propName is "AnalogAll" || propName.StartsWith("Digital"))
			{
				SetValue("GainSelector", propName);
				node = FindNode<Node>("Gain");
			}
			else
			{
				node = FindNode<Node>(propName);
			}
		}
		catch (Exception)
		{
			if (isRetry)
			{
				throw;
			}

			SetNewNodeMap();
			return GetDataTypeSettings(propName, true);
		}

		var type = node.Type();

		// Only integer and float nodes have limits. Other types report unavailable with NaN
		// bounds.
		if (type is (not NodeType.IntegerNode and not NodeType.FloatNode))
		{
			return new DataTypeSettings(false, double.NaN, double.NaN, double.NaN);
		}
		
		var accessStatus = node.AccessStatus();

		if (accessStatus is NodeAccessStatus.NotAvailable or NodeAccessStatus.NotImplemented)
		{
			return new DataTypeSettings(false, double.NaN, double.NaN, double.NaN);
		}

		if (node.Type() is NodeType.FloatNode)
		{
			var node1 = FindNode<FloatNode>(node.Name());
			// A float node without a constant increment reports its increment as NaN, so callers
			// must not snap to it.
			return new DataTypeSettings(true, node1.Minimum(), node1.Maximum(), node1.HasConstantIncrement() ? node1.Increment() : double.NaN);
		}
		else
		{
			var node1 = FindNode<IntegerNode>(node.Name());
			return new DataTypeSettings(true, node1.Minimum(), node1.Maximum(), node1.Increment());
		}
	}
}
