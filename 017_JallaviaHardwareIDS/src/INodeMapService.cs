using static Jallavia.Hardware.Device.Devices.Cameras.Camera;

namespace Jallavia.Hardware.IDS;

/// <summary>
/// Methods for setting and getting values
/// </summary>
public interface INodeMapService
{
	/// <summary>
	/// Sets a float value in the node map
	/// </summary>
	void SetValue(string nodeName, float value);
	
	/// <summary>
	/// Sets a boolean value in the node map
	/// </summary>
	void SetValue(string nodeName, bool value);
	
	/// <summary>
	/// Sets an integer value in the node map
	/// </summary>
	void SetValue(string nodeName, int value);
	
	/// <summary>
	/// Sets a string value in the node map
	/// </summary>
	void SetValue(string nodeName, string value);
	
	/// <summary>
	/// Sets value using node's maximum value
	/// </summary>
	void SetValueMaximum(string nodeName);

	/// <summary>
	/// Executes a command in the node map
	/// </summary>
	void ExecuteCommand(string commandNodeName);
	
	/// <summary>
	/// Gets the int value from the node map
	/// </summary>
	int GetValueInt(string nodeName);

	/// <summary>
	/// Gets the long value from the node map
	/// </summary>
	long GetValueLong(string nodeName);

	/// <summary>
	/// Gets the float value from the node map
	/// </summary>
	float GetValueFloat(string nodeName);

	/// <summary>
	/// Gets the string value from the node map
	/// </summary>
	string GetValueString(string nodeName);

	/// <summary>
	/// Gets the boolean value from the node map
	/// </summary>
	bool GetValueBool(string nodeName);

	/// <summary>
	/// Gets the current enum entry from the node map
	/// </summary>
	string GetCurrentEnumValue(string nodeName);

	/// <summary>
	/// Gets the datatype of a prop by checking if it's available and the access status
	/// </summary>
	DataTypeSettings GetDataTypeSettings(string propName);

	/// <summary>
	/// If a node exists in the node map
	/// </summary>
	bool HasNode(string nodeName);
}
