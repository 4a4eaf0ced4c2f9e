using System;

namespace TalleZa
{
    /// <summary>
    /// This struct represents a data packet
    /// </summary>
    public struct StreamingDataPacket
    {
        public string name; // name of the data source eg, BatVoltageIn
        public string unit; // unit of the data point, eg. V
        public Type t; // type of t e.g a double
        public object value; // the value of the data point
        public uint deltatime;


        // helper method to return primitive data size
        public static int GetPrimitiveSize(Type t)
        {
            if (t == typeof(bool)) return 1;
            if (t == typeof(byte)) return 1;
            if (t == typeof(sbyte)) return 1;
            if (t == typeof(short)) return 2;
            if (t == typeof(ushort)) return 2;
            if (t == typeof(int)) return 4;
            if (t == typeof(uint)) return 4;
            if (t == typeof(long)) return 8;
            if (t == typeof(ulong)) return 8;
            if (t == typeof(float)) return 4;
            if (t == typeof(double)) return 8;
            // char counts as 2 bytes because a .NET char is a UTF-16 code unit.
            if (t == typeof(char)) return 2;

            return 0;
        }
    }
}
