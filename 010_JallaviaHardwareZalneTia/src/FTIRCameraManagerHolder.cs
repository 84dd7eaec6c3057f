using NLog;

namespace Jallavia.Hardware.ZalneTia;

using System.Threading;
using zalnetia;

public class FTIRCameraManagerHolder
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    private static readonly Lock Lock = new();
    private static FTIRCameraManagerHolder _instance = null;
    
    private FTIRCameraManager _cameraManager;
    private string _settingsFile;


    public FTIRCameraManager GetCameraManager(string settingsFile)
    {
        if(_cameraManager == null)
        {
            lock (Lock)
            {
                Logger.Debug("Creating FTIRCameraManager");
                // Checked again inside the lock so two threads racing past the first check create
                // only one manager.
                if (_cameraManager == null)
                {
                    _cameraManager = new FTIRCameraManager();
                }
            }
        }

        // Early exit if settings file is the same
        if (settingsFile == _settingsFile) 
            return _cameraManager;

        lock (Lock)
        {
            // Another thread may have loaded this file while this one waited for the lock.
            if (settingsFile == _settingsFile)
                return _cameraManager;
            
            // The file name is stored after reading and detection, whatever their result, so a
            // failed read is not retried for the same name on later calls.
            if (!_cameraManager.readCameraConfigFile(settingsFile))
            {
                Logger.Warn($"Failed to read camera config file: {settingsFile}");
            }

            // Detection runs even when the config read fails, and only a warning is logged.
            if (!_cameraManager.detectCameras())
            {
                Logger.Warn("Failed to detect cameras");
            }

            _settingsFile = settingsFile;
        }

        return _cameraManager;
    }

    public static FTIRCameraManagerHolder Instance
    {
        get
        {
            lock (Lock)
            {
                return _instance ??= new FTIRCameraManagerHolder();
            }
        }
    }
    
}
