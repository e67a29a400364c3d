/*
 * Gives a version-independent way to write and read the tick timing of an OS counter configuration
 * container of one of three counter interface types. The version is fixed at construction, either
 * from the container's runtime type or as passed in, and each method casts the container to the
 * matching interface. SetBaseTime writes a fixed tick setup into the container, and GetBaseTime
 * reads it back as a decimal time per counter base. Nothing is cached, so both methods always act
 * on the container's current values.
 */
using System;

using torneTec.CmnEcuConfigBaseServices;

using AUTOSAR_2_1_4 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_2_1_4;
using torneTec_3_2_1 = torneTec.SystemDesk.Components.OSBuilder.Os.torneTec_3_2_1;
using AUTOSAR_3_0_2 = torneTec.SystemDesk.Components.OSBuilder.Os.AUTOSAR_3_0_2;


namespace torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin
{
    /// <summary>
    /// Wrapper class for the containers
    ///  AUTOSAR_2_1_4.IOsCounter
    ///  AUTOSAR_3_0_2.IOsCounter
    ///  torneTec_3_2_1.IOsCounter
    /// </summary>
    internal class CounterWrapper
    {
        /// <summary>
        /// The AUTOSAR version of the wrapped counter
        /// </summary>
        private readonly AutosarVersion arVersion;

        /// <summary>
        /// The wrapped counter
        /// </summary>
        private readonly IModuleContainer osCounter;

        /// <summary>
        /// Initializes a new instance of the <see cref="CounterWrapper"/> class for the specified
        /// AUTOSAR counter container.
        /// </summary>
        /// <param name="counter">The AUTOSAR counter.</param>
        internal CounterWrapper(IModuleContainer counter)
        {
            // The checks run in this order, so a container implementing several of these
            // interfaces takes the first match. Null and other types reach the throw.
            if (counter is torneTec_3_2_1.IOsCounter)
            {
                this.arVersion = AutosarVersion.TORNETEC_SIM_32;
            }
            else if (counter is AUTOSAR_2_1_4.IOsCounter)
            {
                this.arVersion = AutosarVersion.AUTOSAR_21;
            }
            else if (counter is AUTOSAR_3_0_2.IOsCounter)
            {
                this.arVersion = AutosarVersion.AUTOSAR_30;
            }
            else 
            {
                throw new Exception("Invalid container object");
            }

            this.osCounter = counter;            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CounterWrapper"/> class for the specified
        /// counter container adapter with the specified AUTOSAR version.
        /// </summary>
        /// <param name="counter">The AUTOSAR counter.</param>
        /// <param name="version">The AUTOSAR version.</param>
        internal CounterWrapper(IModuleContainer counter, AutosarVersion version)
        {
            // Only null is rejected. The version is not compared with the container's type, so a
            // mismatch shows up as an InvalidCastException in SetBaseTime or GetBaseTime.
            if (counter == null)
            {
                throw new Exception("Invalid container object");
            }

            this.arVersion = version;
            this.osCounter = counter;
        }

        /// <summary>
        /// Sets the base time of the selected counter containers.
        /// </summary>
        /// <param name="baseTime">The minimum base time.</param>
        internal void SetBaseTime(double baseTime)
        {
            if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
            {
                torneTec_3_2_1.IOsCounter counter = (torneTec_3_2_1.IOsCounter)this.osCounter;
                // One tick lasts baseTime seconds and one base is one tick, so GetBaseTime
                // afterwards returns baseTime. For example, 0.001 gives 0.001 × 1 = 0.001.
                counter.OsSecondsPerTick = baseTime;
                counter.OsCounterTicksPerBase = 1;
                counter.OsCounterMinCycle = 0;
                // These limits are written with the same values in every branch, whatever baseTime
                // is.
                counter.OsCounterMaxAllowedValue = 65535;
            }
            else if (this.arVersion == AutosarVersion.AUTOSAR_21)
            {
                AUTOSAR_2_1_4.IOsCounter counter = (AUTOSAR_2_1_4.IOsCounter)this.osCounter;
                // This version only records the unit as seconds and baseTime is not written, so
                // GetBaseTime later returns 1.0 whatever value was passed.
                counter.OsCounterUnit = AUTOSAR_2_1_4.EnumOsCounterUnit.SECONDS;
                counter.OsCounterTicksPerBase = 1;
                counter.OsCounterMinCycle = 0;
                counter.OsCounterMaxAllowedValue = 65535;
            }
            else
            {
                // Every version other than the first two lands here, so with the two-argument
                // constructor the container must be an AUTOSAR_3_0_2 counter or this cast throws.
                AUTOSAR_3_0_2.IOsCounter counter = (AUTOSAR_3_0_2.IOsCounter)this.osCounter;
                counter.OsSecondsPerTick = baseTime;
                counter.OsCounterTicksPerBase = 1;
                counter.OsCounterMinCycle = 0;
                counter.OsCounterMaxAllowedValue = 65535;
            }
        }


        /// <summary>
        /// Gets the base time of the wrapped counter.
        /// </summary>
        internal decimal GetBaseTime()
        {
            // Stays 0 when no positive seconds-per-tick value is set, or, for AUTOSAR_21, when the
            // unit is not seconds.
            decimal baseTime = 0.0M;
            if (this.arVersion == AutosarVersion.TORNETEC_SIM_32)
            {
                torneTec_3_2_1.IOsCounter counter = (torneTec_3_2_1.IOsCounter)this.osCounter;
                if (counter.OsSecondsPerTick.HasValue && (counter.OsSecondsPerTick.Value > 0))
                {
                    // new decimal(double) keeps at most 15 significant digits, so the product uses
                    // the rounded double. For example, 0.001 seconds per tick with 10 ticks per
                    // base gives 0.010.
                    decimal secondsPerTick = new decimal(counter.OsSecondsPerTick.Value);
                    decimal ticksPerBase = new decimal(counter.OsCounterTicksPerBase);                    
                    baseTime = decimal.Multiply(secondsPerTick, ticksPerBase);
                }
            }
            else if (this.arVersion == AutosarVersion.AUTOSAR_21)
            {
                AUTOSAR_2_1_4.IOsCounter counter = (AUTOSAR_2_1_4.IOsCounter)this.osCounter;
                if (counter.OsCounterUnit == AUTOSAR_2_1_4.EnumOsCounterUnit.SECONDS)                
                {
                    // Only the unit is checked, and a seconds unit yields a base time of exactly
                    // 1.0.
                    baseTime = 1.0M;
                }
            }
            else
            {
                // Same computation as the TORNETEC_SIM_32 branch, and it is also reached by any
                // version other than the first two.
                AUTOSAR_3_0_2.IOsCounter counter = (AUTOSAR_3_0_2.IOsCounter)this.osCounter;
                if (counter.OsSecondsPerTick.HasValue && (counter.OsSecondsPerTick.Value > 0))
                {
                    decimal secondsPerTick = new decimal(counter.OsSecondsPerTick.Value);
                    decimal ticksPerBase = new decimal(counter.OsCounterTicksPerBase);                    
                    baseTime = decimal.Multiply(secondsPerTick, ticksPerBase);
                }
            }

            return baseTime;
        }

        public override string ToString()
        {
            return this.osCounter.ToString();
        }
    }
}
