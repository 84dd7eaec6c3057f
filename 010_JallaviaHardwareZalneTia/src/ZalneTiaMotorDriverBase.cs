/*
 * Binds motor drivers to stages from one process-wide zalnetia StageManager, loaded from
 * zalnetia_auxiliary.json in the settings folder. Each nested subclass names a stage type.
 * Initialize, under a static lock, creates or replaces the manager, finds the first stage of that
 * type and wraps it, and the motion and status members delegate to that wrapper. A static count of
 * bound drivers decides when Dispose tears the shared manager down.
 */
using NLog;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using System;
using System.IO;
using System.Threading;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Caching;

namespace Jallavia.Hardware.ZalneTia
{
    /// <summary>
    /// Base driver responsible for managing the ZalneTia StageManager lifecycle and configuration.
    /// </summary>
    public abstract class ZalneTiaMotorDriverBase : MotorDriver
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Lock InitLock = new Lock();
        /// <summary>
        /// The configuration file the current StageManager was loaded from. A request for a
        /// different path rebuilds the manager.
        /// </summary>
        private static string _auxiliaryFilePath;
        /// <summary>
        /// Number of drivers currently holding a stage wrapper. When it drops to zero, the shared
        /// manager is disposed.
        /// </summary>
        private static int _activeInstanceCount;

        protected static zalnetia.StageManager StageManager;
        protected ZalneTiaStageWrapper StageWrapper;

        /// <summary>
        /// The specific hardware stage type this driver instance handles (e.g., "translation", "rotation").
        /// </summary>
        protected abstract string TargetStageType { get; }

        /// <summary>
        /// Initializes the driver, ensuring the shared StageManager is loaded/detected 
        /// and mapping this driver to the correct hardware stage from the configuration.
        /// </summary>
        /// <param name="arguments">Optional configuration arguments, such as a custom folder path.</param>
        public override void Initialize(CommandArgs arguments)
        {
            using var _ = InitLock.EnterScope();

            var targetFilePath = Path.Combine(ZalneTiaHelper.GetFolderOrDefault(arguments), "zalnetia_auxiliary.json");

            // A driver that points at another folder disposes and reloads the shared manager.
            // CleanupStageManager also resets the bound-driver count to zero.
            if (StageManager != null && targetFilePath != _auxiliaryFilePath)
            {
                CleanupStageManager();
            }

            if (StageManager == null)
            {
                _auxiliaryFilePath = targetFilePath;

                if (!File.Exists(_auxiliaryFilePath))
                {
                    throw new FileNotFoundException("File not found " + _auxiliaryFilePath);
                }

                Logger.Info("Loading settings from " + _auxiliaryFilePath);
                StageManager = new zalnetia.StageManager();
                StageManager.readStagesConfigFile(_auxiliaryFilePath);
                StageManager.detectStages();
            }

            zalnetia.Stage targetStage = null;

            // Find and bind the specific hardware stage defined by the child driver
            var stageCount = StageManager.getStageCount();
            // Stage types are compared case-insensitively, and the first match in manager order is
            // used.
            for (uint i = 0; i < stageCount; i++)
            {
                var stage = StageManager.getStageByIndex(i);
                string type;
                stage.getType(out type);

                if (type.Equals(TargetStageType, StringComparison.OrdinalIgnoreCase))
                {
                    targetStage = stage;
                    Logger.Debug($"Found stage of type '{TargetStageType}' in configuration, ID: {stage.getId()}.");
                    break;
                }
            }

            if (targetStage == null)
            {
                // If no driver is bound, the manager is released, so the next Initialize reloads
                // the configuration.
                if (_activeInstanceCount == 0)
                {
                    CleanupStageManager();
                }

                throw new MotorNotFoundException(
                    "Could not find stage of type '" + TargetStageType + "' in configuration.");
            }

            // Only the "lift_modbus" type gets the Modbus wrapper, which also receives the command
            // arguments.
            if (TargetStageType.Equals("lift_modbus", StringComparison.OrdinalIgnoreCase))
            {
                StageWrapper = new ZalneTiaCameraLiftModbusMotor.ZalneTiaStageModbusWrapper(targetStage,
                    TargetStageType, arguments);
            }
            else
            {
                StageWrapper = new ZalneTiaStageWrapper(targetStage, TargetStageType);
            }

            _activeInstanceCount++;

            // Stages come from the configuration file rather than from a serial port the user
            // picks.
            SerialPortName = "Auto";
        }

        public override float Position => StageWrapper.Position;

        public override bool IsRunning => StageWrapper.IsRunning;

        public override float MaxSpeedMm => StageWrapper.MaxSpeedMm;

        public override float MinLength => StageWrapper.MinLengthMm;

        public override float MaxLength => StageWrapper.MaxLengthMm;

        public override bool IsSpeedReached => StageWrapper.IsSpeedReached;

        public float Speed => StageWrapper.Speed;

        public override string Type => StageWrapper.Type;

        public zalnetia.Stage Stage => StageWrapper.Stage;

        public int Instances => _activeInstanceCount;

        public override (float decellerate, float accelerate) CalcDistance(float scanningSpeed)
        {
            return StageWrapper.CalcDistance(scanningSpeed);
        }

        public override void Move(float destination, MotorDriveMode driveMode, MotorDirection direction, float speed,
            Time timeout)
        {
            // Only destination, drive mode and speed reach the wrapper. Direction and timeout are
            // not passed on.
            StageWrapper.Move(destination, driveMode, speed);
        }

        public override bool Stop(bool stopDemo = true)
        {
            base.Stop(stopDemo);
            return StageWrapper.Stop();
        }

        public override void Dispose()
        {
            base.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a driver that completed Initialize, and so holds a wrapper, decreases the count.
        /// The last one to leave disposes the shared manager under the same lock Initialize uses.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                var wasCounted = StageWrapper != null;
                StageWrapper?.Dispose();
                StageWrapper = null;

                if (!wasCounted)
                {
                    return;
                }

                using var initLock = InitLock.EnterScope();

                _activeInstanceCount--;
                if (_activeInstanceCount <= 0)
                {
                    CleanupStageManager();
                }
            }
        }

        /// <summary>
        /// Callers hold InitLock. Both Initialize and Dispose call this inside it.
        /// </summary>
        private static void CleanupStageManager()
        {
            Logger.Info("Disposing shared ZalneTia StageManager");
            StageManager?.Dispose();
            StageManager = null;
            _auxiliaryFilePath = null;
            _activeInstanceCount = 0;
        }

        // ==========================================
        // CHILD DRIVERS FOR SPECIFIC HARDWARE STAGES
        // ==========================================

        public class ZalneTiaStepperTableMotor : ZalneTiaMotorDriverBase
        {
            /// <summary>
            /// The stage type must match the "type" entry in the auxiliary configuration, compared
            /// case-insensitively.
            /// </summary>
            protected override string TargetStageType => "translation";

            public override string GetName() => "ZalneTia Stepper Table";
        }

        public class ZalneTiaFocusMotor : ZalneTiaMotorDriverBase
        {
            protected override string TargetStageType => "focus";

            public override string GetName() => "ZalneTia Focus Stage";
        }

        public class ZalneTiaWhiteReferenceMotor : ZalneTiaMotorDriverBase
        {
            protected override string TargetStageType => "white_reference_translation";

            public override string GetName() => "ZalneTia White Reference";
        }

        public class ZalneTiaCameraLiftMotor : ZalneTiaMotorDriverBase
        {
            protected override string TargetStageType => "lift";

            public override string GetName() => "ZalneTia Camera Lift";
        }
    }
}
