/*
 * Event data for a boot operation: a name, action, error code and error text, plus an optional
 * boot state, target type and runtime version; those last three are fixed at construction, while
 * the first four can still be changed inside the assembly.
 */
using System;

namespace VALVINOR.AN.Diagnostics.Online
{
    public class BootModeEventArgs : EventArgs
    {
        public BootState BootState { get; private set; }
        public string TargetType { get; private set; }
        public string RuntimeVersion { get; private set; }

        public string Name { get; internal set; }
        public string Action { get; internal set; }
        public int ErrorCode { get; internal set; }
        public string ErrorText { get; internal set; }

        /// <summary>
        /// Chains to the four-argument constructor first, then adds the boot details.
        /// </summary>
        internal BootModeEventArgs(string pName, string pAction,
            int pErrorCode, string pErrorText,
            BootState pBootState, string pTargetType, string pArVersion)
            : this(pName, pAction, pErrorCode, pErrorText)
        {
            this.BootState = pBootState;
            this.TargetType = pTargetType;
            this.RuntimeVersion = pArVersion;
        }

        /// <summary>
        /// Leaves BootState at its default value and TargetType and RuntimeVersion null.
        /// </summary>
        internal BootModeEventArgs(string pName, string pAction,
                            int pErrorCode, string pErrorText)
        {
            Name = pName;
            Action = pAction;
            ErrorCode = pErrorCode;
            ErrorText = pErrorText;
        }
    }
}
