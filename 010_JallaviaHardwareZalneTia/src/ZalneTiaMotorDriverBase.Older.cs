/*
 * Defines a stepper-table motor built on MotorWithSpeeds that carries a zalnetia Stage along with
 * its mm-per-second rate and speed table, where each speed pairs a value with an RPM.
 */
using zalnetia;
using Jallavia.Hardware.Device.Devices.Motors;

namespace Jallavia.Hardware.ZalneTia
{
    public class ZalneTiaMotorDriverBase
    {
        public record ZalneTiaStepperTableSpeed(double Speed, uint Rpm);

        public class ZalneTiaStepperTableMotor : MotorWithSpeeds<ZalneTiaStepperTableSpeed>
        {
            public Stage Stage { get; }

            public ZalneTiaStepperTableMotor(Stage stage, double mmPrSecond, ZalneTiaStepperTableSpeed[] speeds)
                : base(mmPrSecond, speeds)
            {
                Stage = stage;
            }
        }
    }
}
