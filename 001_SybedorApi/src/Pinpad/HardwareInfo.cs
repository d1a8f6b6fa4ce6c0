/*
 * Carries one snapshot of the pinpad's hardware state: battery charge and flags, external power,
 * tamper flag and temperature. All six values are set only by the constructor and exposed through
 * getter-only properties, so a fresh reading needs a new instance.
 */
using System;

namespace Sybedor.Api.Pinpad {
    /// <summary>
    /// Hardware state of the pinpad as reported by SysGetHardwareInfo.
    /// </summary>
    public class HardwareInfo {
        private int mBatteryPercentage;
        private bool mBatteryLow;
        private bool mBatteryCharging;
        private bool mPowerConnected;
        private bool mTampered;
        private int mTemperature;

        /// <summary>
        /// Arguments are stored exactly as given, with no range checks, so for example
        /// BatteryPercentage is not clamped to 0–100.
        /// </summary>
        public HardwareInfo(int batteryPercentage, bool batteryLow, bool batteryCharging, bool powerConnected, bool tampered, int temperature) {
            mBatteryPercentage = batteryPercentage;
            mBatteryLow = batteryLow;
            mBatteryCharging = batteryCharging;
            mPowerConnected = powerConnected;
            mTampered = tampered;
            mTemperature = temperature;
        }

        public int BatteryPercentage {
            get { return mBatteryPercentage; }
        }

        public bool BatteryLow {
            get { return mBatteryLow; }
        }

        public bool BatteryCharging {
            get { return mBatteryCharging; }
        }

        public bool PowerConnected {
            get { return mPowerConnected; }
        }

        public bool Tampered {
            get { return mTampered; }
        }

        public int Temperature {
            get { return mTemperature; }
        }
    }
}
