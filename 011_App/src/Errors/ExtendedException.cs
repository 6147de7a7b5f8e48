using System;
using System.Runtime.Serialization;

namespace Errors
{
    /// <summary>
    ///     Exception that also carries an extended error code.
    /// </summary>
    [Serializable]
    public class ExtendedException : ProtocolException
    {
        /// <summary>
        /// Stays zero unless the (errorCode, extendedErrorCode) constructor or deserialization sets
        /// it, so zero also means "not supplied".
        /// </summary>
        private readonly System.Int32 extendedErrorCode;

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="ExtendedException" /> class.
        /// </summary>
        public ExtendedException()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="ExtendedException" /> class with a specified error message.
        /// </summary>
        public ExtendedException(System.String message)
            : base(message)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="ExtendedException" /> class with an error code and an extended error code.
        /// </summary>
        public ExtendedException(System.Int32 errorCode, System.Int32 extendedErrorCode)
            : base(errorCode)
        {
            this.extendedErrorCode = extendedErrorCode;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ExtendedException" /> class with a specified
        ///     error message and inner exception.
        /// </summary>
        public ExtendedException(System.String message, System.Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the
        ///     <see cref="ExtendedException" /> class with serialized data.
        /// </summary>
        protected ExtendedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written in GetObjectData. A stream without this key makes
            // GetValue throw, so deserialization fails.
            this.extendedErrorCode = (System.Int32)info.GetValue("ExtendedErrorCode", typeof(System.Int32));
        }

        /// <summary>
        ///     Gets the extended error code.
        /// </summary>
        public System.Int32 ExtendedErrorCode
        {
            get => this.extendedErrorCode;
        }

        /// <summary>
        /// The link demand limits callers to code holding serialization formatter permission, the
        /// same guard Exception places on this override.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info != null)
            {
                // Written under the same key the serialization constructor reads. Renaming it on
                // one side only breaks round-tripping.
                info.AddValue("ExtendedErrorCode", this.ExtendedErrorCode, typeof(System.Int32));
            }

            // The base call adds the message, inner exception and error code; without it those
            // fields would not survive serialization.
            base.GetObjectData(info, context);
        }
    }
}
