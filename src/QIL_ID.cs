/*
 * Wraps a 64-bit integer ID that converts implicitly to and from Int64. Equality goes through that
 * conversion, so a null reference compares equal to any ID holding zero, the Q_INVALID value.
 */
using System;

namespace PelviLio
{
    /// <summary>
    /// 通用图像库中用于ID表示的类
    /// </summary>
    public class QIL_ID
    {
        public const Int64 Q_INVALID = 0;
        Int64 value = 0;

        public QIL_ID()
        {
        }

        public QIL_ID(Int64 p)
        {
            this.value = p;
        }

        public static implicit operator QIL_ID(Int64 v)
        {
            return new QIL_ID(v);
        }

        public static implicit operator Int64(QIL_ID id)
        {
            // A null reference converts to 0, so null == new QIL_ID() is true.
            if ((object)id == null)
                return 0;
            return id.value;
        }

        public static bool operator ==(QIL_ID a, QIL_ID b) { return (Int64)a == (Int64)b; }
        public static bool operator !=(QIL_ID a, QIL_ID b) { return (Int64)a != (Int64)b; }
    }
}
