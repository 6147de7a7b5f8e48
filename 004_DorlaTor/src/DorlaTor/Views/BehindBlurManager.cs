using System;

namespace DorlaTor.Views
{
    // ReSharper disable InconsistentNaming


    /// <summary>
    /// Enum ACCENT_STATE
    /// </summary>
    internal enum AccentState : int
    {
        /// <summary>
        /// The accent disabled
        /// </summary>
        ACCENT_DISABLED = 0,

        /// <summary>
        /// The accent enable gradient
        /// </summary>
        ACCENT_ENABLE_GRADIENT = 1,

        /// <summary>
        /// The accent enable transparentgradient
        /// </summary>
        ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,

        /// <summary>
        /// The accent enable blurbehind
        /// </summary>
        ACCENT_ENABLE_BLURBEHIND = 3,

        /// <summary>
        /// The accent invalid state
        /// </summary>
        ACCENT_INVALID_STATE = 4
    }

    /// <summary>
    /// Enum WindowCompositionAttribute
    /// </summary>
    internal enum WindowCompositionAttribute : int
    {
        /// <summary>
        /// The wca accent policy
        /// </summary>
        WCA_ACCENT_POLICY = 19
    }

    /// <summary>
    /// Struct WindowCompositionAttributeData
    /// </summary>
    internal struct WindowCompositionAttributeData
    {
        /// <summary>
        /// The attribute
        /// </summary>
        public WindowCompositionAttribute Attribute;

        /// <summary>
        /// The data
        /// </summary>
        public IntPtr Data;

        /// <summary>
        /// The size of data
        /// </summary>
        public int SizeOfData;
    }

    /// <summary>
    /// Struct AccentPolicy
    /// </summary>
    internal struct AccentPolicy
    {
        /// <summary>
        /// The accent state
        /// </summary>
        public AccentState AccentState;

        /// <summary>
        /// The accent flags
        /// </summary>
        public int AccentFlags;

        /// <summary>
        /// The gradient color
        /// </summary>
        public int GradientColor;

        /// <summary>
        /// The animation id
        /// </summary>
        public int AnimationId;
    }


    // ReSharper restore InconsistentNaming
}
