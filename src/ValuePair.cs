/*
 * Holds a named value together with the type it must have, and coerces every assigned value to
 * that type. The base ValuePair takes its type from the first value or from a DataTypes hint. Its
 * Value setter goes through ConvertValue, which falls back to the EntityManager convert event when
 * a conversion throws. The date, decimal, number and bool subclasses fix the type in their
 * constructors and store the value in a typed property. ValuePairList keeps pairs in order, while
 * ValuePairSortedList keys them case-insensitively and creates a fitting typed pair on first
 * assignment.
 */
using System;
using System.Xml.Serialization;

using Zalvalin.Basics;
using System.Runtime.Serialization;


using System.Collections.Generic;
using System.Linq;

namespace Zalvalin.Frame
{
    [DataContract]
    public class ValuePair
    {
        #region Properties

        [DataMember]
        public string Key;

		/// <summary>
		/// Backing store for the base Value only. The typed subclasses keep their value in their
		/// own property and never touch it.
		/// </summary>
		private object _value = null;

        [IgnoreDataMember]
        public DataTypes DataType = DataTypes.Auto;

        /// <summary>
        /// The target type for conversions. While it is null, the first non-null value assigned
        /// fixes it to that value's runtime type.
        /// </summary>
        [IgnoreDataMember]
        public System.Type Type = null; 

        [DataMember]
        public virtual object Value
        {
            get { return _value; }
            set { _value = ConvertValue(value); }
        }

        /// <summary>
        /// Assigning has no effect; the property is true whenever Value is null.
        /// </summary>
        [IgnoreDataMember]
        public bool IsEmpty
        {
            get { return Value == null; }
            set { }
        }

        #endregion

        #region Tor

        public ValuePair() { }
		public ValuePair(string key, object value) : this(key, value, DataTypes.Auto) { }
        public ValuePair(string key, object value, DataTypes type)
        {
            // DBNull is treated like null, so a database null leaves the pair empty and is never
            // converted.
            if (value != null && DBNull.Value.Equals(value))
            {
                value = null;
            }
            Key = key;
            DataType = type;
            // Auto detection examples: an int 5 gives Number with Type Int32, 2.5f gives Decimal
            // with Type Single, and a bool or any other type gives Unknown.
            if (value != null && type == DataTypes.Auto)
            {
                // auto detect specific type
                if (value is string) DataType = DataTypes.String;
                else if (value is double || value is float || value is Decimal) DataType = DataTypes.Decimal;
                else if ((value is int || value is long)) DataType = DataTypes.Number;
                else if (value is DateTime) DataType = DataTypes.DateTime;
                else if (value is Guid) DataType = DataTypes.Guid;
                else DataType = DataTypes.Unknown;

                Type = value.GetType(); 
            }

            // A DataTypes hint given by the caller is turned into the target type through
            // WebEntity.DataTypesToType.
            if (Type == null && DataType != DataTypes.Auto)
            {
                Type = WebEntity.DataTypesToType(DataType);
            }

            if (Type == null && value != null)
                Type = value.GetType();

            // Value is set last because its setter converts against Type, which must already be in
            // place.
            Value = value;
        }

        public ValuePair(string key, object value, Type type)
        {
            Key = key;
            // The DataTypes category comes from the CLR type; for example, typeof(int?) gives
            // Number.
            DataType = GetDataType(type); 
            Type = type;
            Value = value;
        }
        #endregion

        #region Hilfsroutinen

        /// <summary>
        /// Returns null unchanged and adopts the runtime type of the first value when no Type is
        /// set. Values that already fit pass through; others are converted by Type's type code, so
        /// "42" with Type int? becomes the Int32 42.
        /// </summary>
        public object ConvertValue(object value)
        {
            if (value == null)
            {
                return value;
            }

            if (Type == null)
            {
                Type = value.GetType();
                return value;
            }

            if (Type.IsInstanceOfType(value))
            {
                return value;
            }

            try
            {
                // The Object, DBNull and Empty codes return the value as it is. Every other code
                // goes through the matching Convert method, which rounds; for example, 3.6 to
                // Int32 gives 4.
                TypeCode typeCode = GetBasicTypeCode(Type);
                switch (typeCode)
                {
                    case TypeCode.Boolean:
                        return Convert.ToBoolean(value); 

                    case TypeCode.Byte:
                        return Convert.ToByte(value); 

                    case TypeCode.Char:
                        return Convert.ToChar(value); 

                    case TypeCode.DateTime:
                        return Convert.ToDateTime(value); 

                    case TypeCode.DBNull:
                        return value; 

                    case TypeCode.Decimal:
                        return Convert.ToDecimal(value);

                    case TypeCode.Double:
                        return Convert.ToDouble(value); 

                    case TypeCode.Single:
                        return Convert.ToSingle(value); 

                    case TypeCode.Empty:
                        return value;

                    case TypeCode.Int16:
                        return Convert.ToInt16(value);

                    case TypeCode.Int32:
                        return Convert.ToInt32(value); 

                    case TypeCode.Int64:
                        return Convert.ToInt64(value); 

                    case TypeCode.Object:
                        return value;

                    case TypeCode.SByte:
                        return Convert.ToSByte(value); 

                    case TypeCode.String:
                        return Convert.ToString(value);

                    case TypeCode.UInt16:
                        return Convert.ToUInt16(value); 

                    case TypeCode.UInt32:
                        return Convert.ToUInt32(value); 

                    case TypeCode.UInt64:
                        return Convert.ToUInt64(value); 
                }
            }
            catch
            {
                // After a failed conversion, handlers of the EntityManager convert event may
                // replace NewValue, which starts as the original value. Whatever NewValue holds
                // afterwards is returned, so without a handler the unconverted value is kept.
                ConvertValueEventArgs e = new ConvertValueEventArgs();
                e.Pair = this;
                e.Value = value;
                e.NewValue = value;
                EntityManager.FireConvertValue(e);
                value = e.NewValue; 
            }

            return value;
        }

        /// <summary>
        /// Converts only for DateTime, Decimal and Number, the last one to double. Other categories
        /// return the value unchanged, and failures are not caught here.
        /// </summary>
        public object ConvertValue(object value, DataTypes sqlType)
        {
            if (value == null)
            {
                return value;
            }

            switch (sqlType)
            {
                case DataTypes.DateTime: return Convert.ToDateTime(value);
                case DataTypes.Decimal: return Convert.ToDecimal(value);
                case DataTypes.Number: return Convert.ToDouble(value);
            }

            return value;
        }


        public TypeCode GetBasicTypeCode(Type type)
        {
            Type basicType = type;
            // Any generic type with exactly one type argument is reduced to that argument, so int?
            // yields Int32.
            if (type.IsGenericType)
            {
                Type[] types = type.GetGenericArguments();
                if (types.Length == 1)
                    basicType = types[0];
            }

            var tc = Type.GetTypeCode(basicType);
            return tc;
        }

        private DataTypes GetDataType(Type type)
        {
            Type basicType = type;
            if (type.IsGenericType)
            {
                Type[] types = type.GetGenericArguments();
                if (types.Length == 1)
                    basicType = types[0];
            }

            TypeCode typeCode = Type.GetTypeCode(basicType);
            switch (typeCode)
            {
                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    // Boolean and Char also count as Number here.
                    return DataTypes.Number;

                case TypeCode.Single:  
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return DataTypes.Decimal;

                case TypeCode.DateTime:
                    return DataTypes.DateTime;

                case TypeCode.String:
                    return DataTypes.String;

                // Guid and other structs report TypeCode.Object and so map to Unknown.
                case TypeCode.Object:
                    return DataTypes.Unknown;

                default:
                    return DataTypes.Unknown;
            }
        }
        public virtual ValuePair Clone()
        {
            ValuePair pair = (ValuePair)TypeUtil.Clone(this, false);
            return pair;
        }

        #endregion

        public override string ToString()
        {
            // Returns null rather than an empty string when no value is set.
            if (Value == null)
                return null;

            return Convert.ToString(Value);
        }
    } // class

    [DataContract]
    public class DateValuePair : ValuePair
    {
        public DateValuePair() 
        { 
            // Type is set before any value, so the Value setter converts to DateTime? right away.
            Type = typeof(DateTime?);
            DataType = DataTypes.DateTime;
        }

        public DateValuePair(string key, DateTime? value)
            : this()
        {
            Key = key;
            DateValue = value;
        }

        public override object Value
        {
            get { return DateValue; }
            // A result that is not a DateTime is stored as null. This includes a value that could
            // not be converted and that the convert event left as it was.
            set { DateValue = ConvertValue(value) as DateTime?; }
        }

        private DateTime? _DateValue;

        [DataMember]
        public DateTime? DateValue
        {
            get { return _DateValue; }
            set { _DateValue = value; }
        }
    } // class

    [DataContract]
    public class DecimalValuePair : ValuePair
    {
        public DecimalValuePair(){
            Type = typeof(decimal?); 
            DataType = DataTypes.Decimal;
        }

        public DecimalValuePair(string key, decimal? value)
            : this()
        {
            Key = key;
            DecimalValue = value;
        }

        public override object Value
        {
            get { return DecimalValue; }
            // As with dates, a value that does not end up as a decimal is stored as null.
            set { DecimalValue = ConvertValue(value) as decimal?; }
        }

        private decimal? _DecimalValue;

        [DataMember]
        public decimal? DecimalValue
        {
            get { return _DecimalValue; }
            set { _DecimalValue = value; }
        }
    } // class

    [DataContract]
    public class NumberValuePair : ValuePair
    {
        public NumberValuePair() {
            Type = typeof(int?); 
            DataType = DataTypes.Number;
        }

        public NumberValuePair(string key, int? value)
            : this()
        {
            Key = key;
            NumberValue = value;
        }

        public override object Value
        {
            get { return NumberValue; }
            // A long 7 becomes 7 and a double 3.6 becomes 4; anything left unconverted becomes
            // null.
            set { NumberValue = ConvertValue(value) as int?; }
        }

        private int? _NumberValue;

        [DataMember]
        public int? NumberValue
        {
            get { return _NumberValue; }
            set { _NumberValue = value; }
        }
    } // class

    [DataContract]
    public class BoolValuePair : ValuePair
    {
        public BoolValuePair()
        {
            Type = typeof(bool?); 
            DataType = DataTypes.Boolean;
        }

        public BoolValuePair(string key, bool? value)
            : this()
        {
            Key = key;
            BoolValue = value;
        }

        public override object Value
        {
            get { return BoolValue; }
            // A value that does not convert to bool, such as text other than True or False, ends
            // up as null.
            set { BoolValue = ConvertValue(value) as bool?; }
        }

        private bool? _BoolValue;

        [DataMember]
        public bool? BoolValue
        {
            get { return _BoolValue; }
            set { _BoolValue = value; }
        }
    } // class

    public class ValuePairList : List<ValuePair>
    {
        #region Tor-Aufbau

        public ValuePairList()
           : base()
        {
        }

        #endregion

        #region Hilfsroutinen

        public ValuePair Add(string key, object value)
        {
            // The pair starts without a Type, so the first Value fixes its type to the value's
            // runtime type while DataType stays Auto.
            ValuePair pair = new ValuePair();
            pair.Key = key;
            pair.Value = value;
            // Pairs are appended, so the same key can occur more than once.
            Add(pair);
            return pair;
        }
        #endregion
    } // class

    public class ValuePairSortedList : Dictionary<string, ValuePair>
    {
        #region Tor-Aufbau

        /// <summary>
        /// Keys compare case-insensitively, so "Name" and "NAME" address one entry; Add throws when
        /// the key already exists.
        /// </summary>
        public ValuePairSortedList()
            : base(StringComparer.CurrentCultureIgnoreCase)
        {
        }

        #endregion

        #region Hilfsroutinen

        public void Add(string key, ValuePair pair)
        {
            base.Add(key, pair);
        }

        /// <summary>
        /// Every Assign overload either updates an existing pair in place, converting the new value
        /// to that pair's existing type, or adds a new pair typed for the argument. For example,
        /// assigning 2.5m to a key that holds a NumberValuePair stores 2, because Convert.ToInt32
        /// rounds to even.
        /// </summary>
        public ValuePair Assign(string key, string value)
        {
            ValuePair a;
            if (this.ContainsKey(key))
            {
                a = this[key];
                a.Value = value;
            }
            else
            {
                // A new string pair gets DataType String and Type string.
                a = new ValuePair(key, value, typeof(string));
                this.Add(key, a);
            }
            return a; 
        }
        public ValuePair Assign(string key, DateTime? value)
        {
            ValuePair pair;
            if (this.ContainsKey(key))
            {
                pair = this[key];
                pair.Value = value;
            }
            else
            {
                pair = new DateValuePair(key, value);
                this.Add(key, pair);
            }
            return pair; 
        }
        public ValuePair Assign(string key, decimal? value)
        {
            ValuePair pair;
            if (this.ContainsKey(key))
            {
                pair = this[key];
                pair.Value = value;
            }
            else
            {
                pair = new DecimalValuePair(key, value);
                this.Add(key, pair);
            }
            return pair; 
        }
        public ValuePair Assign(string key, int? value)
        {
            ValuePair pair;
            if (this.ContainsKey(key))
            {
                pair = this[key];
                pair.Value = value;
            }
            else
            {
                pair = new NumberValuePair(key, value);
                this.Add(key, pair);
            }
            return pair; 
        }

        public ValuePair Assign(string key, bool? value)
        {
            ValuePair pair;
            if (this.ContainsKey(key))
            {
                pair = this[key];
                pair.Value = value;
            }
            else
            {
                // Bools get a plain ValuePair typed bool? rather than a BoolValuePair.
                pair = new ValuePair(key, value, typeof(bool?));
                this.Add(key, pair);
            }
            return pair; 
        }

        public new void Remove(string key)
        {
            base.Remove(key);
        }

        public new void Clear()
        {
            base.Clear();
        }

        #endregion

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        /// <summary>
        /// Returns a new array of the pairs without their keys.
        /// </summary>
        public ValuePair[] ToArray()
        {
            return Values.ToArray();
        }
    } // class

}
