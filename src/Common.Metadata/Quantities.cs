namespace Rendario.Common.Quantities
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A value in SI units; the kind of quantity is its type.
    /// </summary>
    [Serializable]
    [KnownType(typeof(Length))]
    [KnownType(typeof(Angle))]
    [KnownType(typeof(Voltage))]
    [KnownType(typeof(Current))]
    [KnownType(typeof(Time))]
    [KnownType(typeof(Pressure))]
    [KnownType(typeof(Temperature))]
    [KnownType(typeof(Magnitude))]
    public class Quantity
    {
        public Quantity(double value)
        {
            this.Value = value;
        }

        public double Value { get; }
    }

    /// <summary>Metres.</summary>
    [Serializable]
    public class Length : Quantity
    {
        public Length(double value) : base(value) { }
    }

    /// <summary>Radians.</summary>
    [Serializable]
    public class Angle : Quantity
    {
        public Angle(double value) : base(value) { }
    }

    /// <summary>Volts.</summary>
    [Serializable]
    public class Voltage : Quantity
    {
        public Voltage(double value) : base(value) { }
    }

    /// <summary>Amperes.</summary>
    [Serializable]
    public class Current : Quantity
    {
        public Current(double value) : base(value) { }
    }

    /// <summary>Seconds.</summary>
    [Serializable]
    public class Time : Quantity
    {
        public Time(double value) : base(value) { }
    }

    /// <summary>Pascals.</summary>
    [Serializable]
    public class Pressure : Quantity
    {
        public Pressure(double value) : base(value) { }
    }

    /// <summary>Kelvins.</summary>
    [Serializable]
    public class Temperature : Quantity
    {
        public Temperature(double value) : base(value) { }
    }

    /// <summary>A plain factor, such as a gain.</summary>
    [Serializable]
    public class Magnitude : Quantity
    {
        public Magnitude(double value) : base(value) { }
    }

    /// <summary>
    /// A pair of quantities, such as a field of view or a shift.
    /// </summary>
    [Serializable]
    public struct Point<T>
    {
        public Point(T x, T y)
        {
            this.X = x;
            this.Y = y;
        }

        public T X { get; }

        public T Y { get; }
    }
}
