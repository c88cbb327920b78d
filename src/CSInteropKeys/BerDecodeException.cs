/*
 * Exception that carries an integer position alongside its message; Message appends the position,
 * and the position is written to and read back from serialization data under the key "Position".
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

namespace CSInteropKeys
{
	[Serializable]
	public sealed class BerDecodeException : Exception, ISerializable
	{
		/// <summary>
		/// Stays 0 when a constructor without a position argument is used, so Message then reads
		/// "(Position 0)".
		/// </summary>
		private int m_position;
        public int Position
        {
            get
            {
                return m_position;
            }
        }

        public override string Message
        {
            get
            {
                StringBuilder sb = new StringBuilder(base.Message);
                // For example, a base message "bad length" with position 7 gives "bad length
                // (Position 7)" followed by Environment.NewLine.
                sb.AppendFormat(" (Position {0}){1}", m_position, Environment.NewLine);
                return sb.ToString();
            }
        }

		public BerDecodeException()
		{
		}

		public BerDecodeException(string message) : base(message)
        {
        }

		public BerDecodeException(string message, Exception ex) : base(message, ex)
		{
		}

		public BerDecodeException(string message, int position)
			: base(message)
		{
			this.m_position = position;
		}

		public BerDecodeException(string message, int position, Exception ex)
			: base(message, ex)
		{
			this.m_position = position;
		}

		private BerDecodeException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Reads the value that GetObjectData stores, so both must use the same "Position" key
			// for a serialize and deserialize round trip to keep the position.
			this.m_position = info.GetInt32("Position");
		}

		[SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("Position", m_position);
		}
	}
}
