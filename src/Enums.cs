/*
 * AccessLevel ranks the rights an operation requires, with NoAuth (-1) granting access after a
 * silent login; DataTypes tags the kind of a ValuePair's content.
 */
using System;
using System.Xml.Serialization;
using System.Data.SqlTypes;


namespace Zalvalin.Frame
{
  public enum AccessLevel
  {
    NoAuth = -1,
    SuperAdmin = 0,
    Admin = 1,
    User = 2,
    User3 = 3,
    User4 = 4,
    User5 = 5,
    User6 = 6,
    User7 = 7,
    Others = 99,
    Undefined = 100
  }
     
  public enum DataTypes
  {
    Empty = 0,
    String = 1,
    Number = 2,
    Decimal = 3,
    DateTime = 4,
    Guid = 5,
    Boolean = 6,
    Unknown = 7,
    Auto = 8
  }

  public enum SearchType
  {
    None
  }
}
