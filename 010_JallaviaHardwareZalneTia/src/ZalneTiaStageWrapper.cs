/*
 * Wraps a zalnetia.Stage so callers work in scaled units: every length, speed and position is
 * multiplied by 1 for a "rotation" stage and by 10 otherwise, and divided by the same factor on
 * the way back in. Position is read through a ThrottledValue built over ReadHardwarePosition with
 * a 25 ms expiry. Move sets a capped speed, starts the motion and then blocks until the stage
 * stops or until Stop or Dispose sets the shared AutoResetEvent. Stop polls the stage until it
 * halts and then releases a waiting Move.
 */
using System;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Caching;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Hardware.ZalneTia
{
    public class ZalneTiaStageWrapper : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly zalnetia.Stage _stage;
        private readonly string _type;
        private readonly AutoResetEvent _resetEvent;
        private readonly float _factor;
        private readonly ThrottledValue<float> _throttledPosition;

        public ZalneTiaStageWrapper(zalnetia.Stage stage, string type)
        {
            _stage = stage;
            _type = type;
            _resetEvent = new AutoResetEvent(false);

            // For example, a linear stage reporting a position of 2.5 is exposed as 25, while a
            // rotation stage reporting 2.5 stays 2.5.
            _factor = _type == "rotation" ? 1 : 10;

            _throttledPosition = new ThrottledValue<float>(ReadHardwarePosition, expiryMs: 25);

            // IsSpeedReached reads its status from the periodic checker that is switched on here.
            _stage.setPeriodicMovementCheckRequired(true);
        }

        private float ReadHardwarePosition()
        {
            double position = 0;
            zalnetia.ReturnCode ret = _stage.getPosition(ref position);

            // A failed read is only logged, and whatever is left in position is still scaled and
            // returned.
            if (ret != zalnetia.ReturnCode.RC_OK)
            {
                Logger.Warn($"Stage getPosition command failed with: {ret}");
            }

            return (float)(position * _factor);
        }

        public string Type => _type;

        public float Speed
        {
            get
            {
                double speed = 0;
                _stage.getSpeed(ref speed);
                return (float)(speed * _factor);
            }
            set
            {
                double maxSpeed = 0;
                _stage.getMaxSpeed(ref maxSpeed);
                // The value is converted to stage units and capped at the hardware maximum: on a
                // linear stage, 50 becomes 5, and with a maximum of 4 the stage receives 4.
                _stage.setSpeed(Math.Min(maxSpeed, value / _factor));
            }
        }

        public float MaxSpeedMm
        {
            get
            {
                double speed = 0;
                _stage.getMaxSpeed(ref speed);
                return (float)(speed * _factor);
            }
        }

        public float MinLengthMm
        {
            get
            {
                double length = 0;
                _stage.getAbsoluteMin(ref length);
                return (float)(length * _factor);
            }
        }

        public float MaxLengthMm
        {
            get
            {
                double length = 0;
                _stage.getAbsoluteMax(ref length);
                return (float)(length * _factor);
            }
        }

        public virtual bool IsSpeedReached
        {
            get
            {
                bool positiveDirection = false;
                bool targetSpeedMet = false;

                _stage.getMoveStatusFromPeriodicChecker(ref targetSpeedMet, ref positiveDirection);
                // Returns true only when the target speed is met and the stage is moving in the
                // positive direction.
                return targetSpeedMet && positiveDirection;
            }
        }

        public float Position => _throttledPosition.Value;

        public virtual bool IsRunning
        {
            get
            {
                bool result = false;
                zalnetia.ReturnCode returnCode = _stage.isMoving(ref result);

                if (returnCode != zalnetia.ReturnCode.RC_OK)
                {
                    Logger.Warn($"Stage isMoving command failed with: {returnCode}");
                    // A failed query counts as stopped, so the wait loop in DetectRunFinished
                    // ends.
                    return false;
                }

                return result;
            }
        }

        public virtual void Move(float location, MotorDriveMode driveMode, float speed)
        {
            // The stage is stopped first, so the new speed and target replace any motion still in
            // progress.
            ZalneTiaHelper.ExecuteAndLog(_stage.stop, "", "", "Move");
            double maxSpeed = 0;
            ZalneTiaHelper.ExecuteAndLog(() => _stage.getMaxSpeed(ref maxSpeed), "", "", "Move");
            // Keeps the speed at 95% of the hardware maximum or below: with a maximum of 10 and a
            // request of 120 on a linear stage, min(9.5, 12) gives 9.5.
            var speedToUse = Math.Min(maxSpeed * 0.95, speed / _factor);

            zalnetia.ReturnCode ret = _stage.setSpeed(speedToUse);

            if (ret != zalnetia.ReturnCode.RC_OK)
            {
                throw new CodedException(
                    CodedMessage.ZalneTiaError, $"Unable to set speed {speedToUse}. Error code: {ret}");
            }

            switch (driveMode)
            {
                case MotorDriveMode.Absolute:
                    ret = _stage.moveAbsolute(location / _factor);
                    break;
                case MotorDriveMode.Zeroing:
                    // A rotation stage is zeroed by marking its current angle as zero without
                    // moving; other stages drive to their home position.
                    if (_type == "rotation")
                    {
                        _stage.setCurrentAsZero();
                        ret = zalnetia.ReturnCode.RC_OK;
                    }
                    else
                    {
                        ret = _stage.moveHome();
                    }

                    break;
                default:
                    throw new NotSupportedException();
            }

            if (ret == zalnetia.ReturnCode.RC_OK)
            {
                // Clears any signal left by an earlier Stop or Dispose, so the wait below blocks
                // until this move finishes.
                _resetEvent.Reset();
                // Blocks the calling thread until the motion ends.
                DetectRunFinished();
            }
            else
            {
                throw new CodedException(
                    CodedMessage.ZalneTiaError, $"Movement failed. Error code: {ret}");
            }
        }

        public virtual bool Stop()
        {
            zalnetia.ReturnCode ret = _stage.stop();

            if (ret != zalnetia.ReturnCode.RC_OK)
            {
                Logger.Warn($"Stop command failed with: {ret}");
            }

            bool isRunning = true;

            // Polls every 100 ms until the stage reports that it has stopped. The loop is skipped
            // when the stop command failed, and it ends as soon as a poll fails.
            while (isRunning && ret == zalnetia.ReturnCode.RC_OK)
            {
                ret = _stage.isMoving(ref isRunning);
                Thread.Sleep(100);
            }

            if (ret == zalnetia.ReturnCode.RC_OK)
            {
                // Wakes any Move that is blocked in DetectRunFinished.
                _resetEvent.Set();
                return true;
            }

            return false;
        }

        private void DetectRunFinished()
        {
            // Waits up to 100 ms per pass, then leaves on a signal or once IsRunning reports
            // false.
            while (!_resetEvent.WaitOne(100))
            {
                if (!IsRunning)
                {
                    break;
                }
            }
        }

        public (float upToMaxSpeedMilliMeter, float upToStopMilliMeter) CalcDistance(float scanningSpeed)
        {
            double accelerationSpeed = 0;
            ZalneTiaHelper.ExecuteAndLog(() => _stage.getAcceleration(ref accelerationSpeed), "", "", "CalcDistance");
            double decelerationSpeed = 0;
            ZalneTiaHelper.ExecuteAndLog(() => _stage.getDeceleration(ref decelerationSpeed), "", "", "CalcDistance");

            // Linear acceleration values are scaled like every other linear quantity.
            if (_type != "rotation")
            {
                accelerationSpeed = accelerationSpeed * 10;
                decelerationSpeed = decelerationSpeed * 10;
            }

            // Time to reach speed is v/a, so the distance 0.5·a·t² equals v²/(2a). For example, v
            // = 20 and a = 100 give t = 0.2 and a distance of 2.
            var accTime = (scanningSpeed - 0) / accelerationSpeed;
            var deTime = (scanningSpeed - 0) / decelerationSpeed;

            var accDistance = 0.5 * accelerationSpeed * (accTime * accTime);
            var deDistance = 0.5 * decelerationSpeed * (deTime * deTime);

            return ((float)accDistance, (float)deDistance);
        }

        public zalnetia.Stage Stage => _stage;

        public virtual void Dispose()
        {
            // Signals the event before the stage is released, so a blocked Move stops waiting.
            _resetEvent.Set();
            _stage.Dispose();
        }
    }
}
