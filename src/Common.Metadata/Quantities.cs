/*
 * Models physical values as SI quantities whose unit is given by the subclass, so a Length and a
 * Voltage are distinct types even though each wraps one double. Point<T> pairs two such values.
 * Each is a DataContract that keeps its values behind private setters, set only by the constructor
 * or by the serializer.
 */
namespace Rendario.Common.Quantities
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A value in SI units; the kind of quantity is its type.
    /// </summary>
    [Serializable]
    [DataContract]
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
        /// <summary>
        /// The KnownType entries let DataContractSerializer write and read a subclass where
        /// Quantity is the declared type, as in Point&lt;Quantity&gt;; a new subclass must be added
        /// to that list to be read back there.
        /// </summary>
        public Quantity(double value)
        {
            this.Value = value;
        }

        [DataMember]
        public double Value { get; private set; }
    }

    /// <summary>Metres.</summary>
    [Serializable]
    [DataContract]
    public class Length : Quantity
    {
        public Length(double value) : base(value) { }
    }

    /// <summary>Radians.</summary>
    [Serializable]
    [DataContract]
    public class Angle : Quantity
    {
        public Angle(double value) : base(value) { }
    }

    /// <summary>Volts.</summary>
    [Serializable]
    [DataContract]
    public class Voltage : Quantity
    {
        public Voltage(double value) : base(value) { }
    }

    /// <summary>Amperes.</summary>
    [Serializable]
    [DataContract]
    public class Current : Quantity
    {
        public Current(double value) : base(value) { }
    }

    /// <summary>Seconds.</summary>
    [Serializable]
    [DataContract]
    public class Time : Quantity
    {
        public Time(double value) : base(value) { }
    }

    /// <summary>Pascals.</summary>
    [Serializable]
    [DataContract]
    public class Pressure : Quantity
    {
        public Pressure(double value) : base(value) { }
    }

    /// <summary>Kelvins.</summary>
    [Serializable]
    [DataContract]
    public class Temperature : Quantity
    {
        public Temperature(double value) : base(value) { }
    }

    /// <summary>A plain factor, such as a gain.</summary>
    [Serializable]
    [DataContract]
    public class Magnitude : Quantity
    {
        public Magnitude(double value) : base(value) { }
    }

    /// <summary>
    /// A pair of quantities, such as a field of view or a shift.
    /// </summary>
    [Serializable]
    [DataContract]
    public struct Point<T>
    {
        /// <summary>
        /// For a reference T such as Length, default(Point&lt;T&gt;) holds null X and Y, so a zero
        /// point needs real Length objects.
        /// </summary>
        public Point(T x, T y)
        {
            this.X = x;
            this.Y = y;
        }

        [DataMember]
        public T X { get; private set; }

        [DataMember]
        public T Y { get; private set; }
    }
}
