/*
 * Immutable progress payload holding a step message and its ProgressMessageType, both fixed at
 * construction and exposed only through read-only properties, so handlers of
 * ConversionProgressChanged can read a report but not alter it.
 */
using System;

namespace AppV5Builder
{
    /// <summary>
    /// Stores data about the conversion progress.
    /// </summary>
    public class ConversionProgressEventArgs : EventArgs
    {
        private readonly string conversionProgressMessage;
        private readonly ProgressMessageType messageType;

        /// <summary>
        /// Chains to the two-argument constructor, so the message type is Info.
        /// </summary>
        public ConversionProgressEventArgs(string conversionProgressMessage)
            : this(conversionProgressMessage, ProgressMessageType.Info)
        {
        }
        /// <summary>
        /// The message is stored as given, with no check for null or empty text, and is what
        /// ConversionStep later returns.
        /// </summary>
        public ConversionProgressEventArgs(string conversionProgressMessage, ProgressMessageType progressMessageType)
        {
            this.conversionProgressMessage = conversionProgressMessage;
            this.messageType = progressMessageType;
        }

        public string ConversionStep
        {
            get
            {
                return conversionProgressMessage;
            }
        }
        public ProgressMessageType MessageType
        {
            get
            {
                return messageType;
            }
        }
    }

}
