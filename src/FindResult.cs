/*
 * Turns a search condition for one entity into a parameterized SQL where-clause and loads the
 * matching entities through that entity's factory. GetWhereClause resolves the factory and table
 * from the find's manager and expands "ALL" clauses into OR-groups over the condition's fields. It
 * then walks the clause list, appending SQL text and parameters to a SqlWhereClause, and Evaluate
 * stores the fetched entities in Items. FindClauseList parses a pattern string into clauses with
 * GetTokens, and FindPool lists the entities a search covers. GetWhereClause sets Factory and
 * DataConnection, which Evaluate, GetParamName and DataEngine read later, so it must run before
 * them.
 */
namespace Zalvalin.Frame
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;

  using Zalvalin.Basics;
  using Zalvalin.Dbms;

//==========================================================================
/// <summary>
/// Ergebnis einer Suche für eine Entity
/// </summary>
[DataContract]
public class FindResult
{
  /// <summary>
  /// Set by GetWhereClause and read by Evaluate, so it stays null until a where-clause has been
  /// built on this instance.
  /// </summary>
  internal IWebEntityFactory Factory = null;
  /// <summary>
  /// Sql-Clause
  /// </summary>
  internal SqlWhereClause Where = null;
  /// <summary>
  /// Sql-Clause für geteilte Tabellen
  /// </summary>
  internal SqlWhereClause Where2 = null;
  /// <summary>
  /// FindPool
  /// </summary>
  internal FindPoolEntity FindPool = null;

  /// <summary>
  /// Name der Entity
  /// </summary>
  [DataMember]
  public string EntityName = null;
  /// <summary>
  /// Assigned only when the factory has a DatabaseId. While it is null, DataEngine uses the MsSql
  /// engine and the Oracle branches (UPPER wrapping, short parameter names) are skipped.
  /// </summary>
  protected DataConnection DataConnection = null;

  /// <summary>
  /// Such-Bedingung
  /// </summary>
  [IgnoreDataMember]
  public FindCondition Condition = null;

  /// <summary>
  /// An den Client gelieferte Entities
  /// </summary>
  [DataMember]
  public WebEntity[] Items = null;

  /// <summary>
  /// number of delivered entities (für den Client)
  /// </summary>
  [DataMember]
  public int Count { get { return Items == null ? 0 : Items.Length; } set { } }

  /// <summary>
  /// returns the SQL-Clause for the find condition
  /// </summary>
  public virtual SqlWhereClause GetWhereClause(Find find)
  {
    // With no conditions, no additional conditions and no value pairs the method returns null
    // before touching the factory, and Evaluate then queries nothing.
    if (string.IsNullOrEmpty(Condition.Conditions) && string.IsNullOrEmpty(Condition.AdditionalConditions) && Condition.ValuePairs.Count == 0) return null;
    if (string.IsNullOrEmpty(EntityName)) throw new Exception("Find: EntityName must be set.");

    // The factory is read from the manager under the name EntityName + "Factory", so EntityName
    // "Customer" reads "CustomerFactory".
    this.Factory = (IWebEntityFactory)TypeUtil.GetValue(find.Manager, EntityName + "Factory");
    EntityFieldSortedList eList = (EntityFieldSortedList)TypeUtil.GetValue(Factory, "Properties");
    Table table = this.Factory.DbmsTable;
    Ensure.IsNotNull(table, string.Format("Table of Factory {0} not found", EntityName));
    if (Factory.DatabaseId != null) DataConnection = Config.Instanz.GetConnection(Factory.DatabaseId);
    SqlWhereClause ret = new SqlWhereClause();

    // The additional clause starts the SQL text and later clauses are appended after it, which is
    // why the first extracted clause is switched to AND below.
    if (!string.IsNullOrWhiteSpace(Condition.AdditionalClause))
      ret.Clause = Condition.AdditionalClause;

    // A condition beginning with "SQL:" is used as written: "SQL:Age > 3" yields "WHERE Age > 3".
    // It replaces any additional clause, adds no parameters and skips all clause processing.
    if (Zeichen.StartsWith(Condition.Conditions, "SQL:") && !string.IsNullOrWhiteSpace(Condition.Conditions.Substring(4)))
    {
      ret.Clause = "WHERE " + Condition.Conditions.Substring(4);
    }
    else
    {
      // Everything below works on Condition.Clauses as it stands after this call.
      Condition.ExtractConditions();

      if (!string.IsNullOrWhiteSpace(Condition.AdditionalClause) && Condition.Clauses.Count > 0)
      {
        Condition.Clauses[0].LeftOperand = "AND";
      }

      // Walks backwards so that clauses appended by an ALL expansion lie past the current index
      // and are not expanded again.
      int i = Condition.Clauses.Count - 1;
      while (i >= 0)
      {
        FindClause cl = Condition.Clauses[i];
        // Values that are only a wildcard ("%" or "*") or blank get no ALL expansion.
        if (Zeichen.IsEntry(cl.Value, "%,*") || string.IsNullOrWhiteSpace(cl.Value)) { }
        else if (Zeichen.Eq("ALL", cl.FieldName))
        {
          FindClause first = null;
          FindClause last = null;
          // For each condition field that maps to a property and a table column and has no
          // explicit clause of its own, an OR clause copying the operator and value is appended.
          // String fields always get one, numeric fields only if the value parses as decimal, and
          // date fields only if it parses as DateTime.
          for (int j = 0; j < Condition.Fields.Count; j++)
          {
            EntityField field = Condition.Fields[j];
            EntityField prop = eList.FindProperty(field.Name);
            if (prop == null) continue;
            Column col = table.Columns.Find(x => Zeichen.Eq(x.Name, prop.FieldName));
            if (col == null) continue;
            if (Condition.Clauses.Exists(x => Zeichen.Eq(x.FieldName, field.Name))) continue;

            if (field.TypeCode == TypeCode.String)
            {
              FindClause clause = new FindClause();
              clause.LeftOperand = "OR";
              clause.Operator = cl.Operator;
              clause.FieldName = field.Name;
              clause.Value = cl.Value;
              clause.RightOperand = "";
              Condition.Clauses.Add(clause);
              if (first == null) first = clause;
              last = clause;
            }
            if (field.TypeCode == TypeCode.Int32 || field.TypeCode == TypeCode.Int64 || field.TypeCode == TypeCode.Decimal || field.TypeCode == TypeCode.Double)
            {
              decimal zahl = -1;
              if (decimal.TryParse(cl.Value, out zahl))
              {
                FindClause clause = new FindClause();
                clause.LeftOperand = "OR";
                clause.Operator = cl.Operator;
                clause.FieldName = field.Name;
                clause.Value = cl.Value;
                clause.RightOperand = "";
                Condition.Clauses.Add(clause);
                if (first == null) first = clause;
                last = clause;
              }
            }
            if (field.TypeCode == TypeCode.DateTime)
            {
              DateTime dat = DateTime.Now;
              if (DateTime.TryParse(cl.Value, out dat))
              {
                FindClause clause = new FindClause();
                clause.LeftOperand = "OR";
                clause.Operator = cl.Operator;
                clause.FieldName = field.Name;
                clause.Value = cl.Value;
                clause.RightOperand = "";
                Condition.Clauses.Add(clause);
                if (first == null) first = clause;
                last = clause;
              }
            }
          }
          // Brackets the generated group. For ALL=abc over Name and City, the Name clause gets
          // "AND (" and the City clause gets ")". With a single matching field, one clause carries
          // both.
          if (first != null) first.LeftOperand = "AND (";
          if (last != null) last.RightOperand = ")";
        }
        i--;
      }
      // The counter runs across the whole where-clause, including parameters added by
      // GetForeignClause, so every parameter name is distinct.
      int prmNum = 1;
      for (int n = 0; n < Condition.Clauses.Count; n++)
      {
        FindClause cl = Condition.Clauses[n];
        // ALL clauses emit nothing themselves; only their expanded clauses do.
        if (Zeichen.Eq("ALL", cl.FieldName)) continue;
        if (string.IsNullOrWhiteSpace(cl.Value)) continue;

        string fieldName = cl.FieldName;
        EntityField prop = eList.FindProperty(cl.FieldName);
        if (prop != null) fieldName = prop.FieldName;

        Column column = table.Columns.Find(x => Zeichen.Eq(x.Name, fieldName));
        // A clause whose field maps to no table column is dropped without any text or parameter.
        if (column == null) continue;
        string paramName = GetParamName(table.Name, column.Name, ref prmNum);
        // While no parameter has been added, and neither this operand nor the existing text starts
        // with WHERE, the connector is turned into WHERE. "AND (" becomes "WHERE (", and an empty
        // operand becomes "WHERE".
        if ((ret.Parameters == null || ret.Parameters.Length == 0) && Zeichen.IndexOf(cl.LeftOperand, "WHERE") == -1 && !Zeichen.StartsWith(ret.Clause?.TrimStart(), "WHERE", StartsWithMode.IgnoreCase))
        {
          cl.LeftOperand = cl.LeftOperand.Replace("AND", "WHERE").Replace("OR", "WHERE");
          if (!Zeichen.StartsWith(ret.Clause?.TrimStart(), "WHERE", StartsWithMode.IgnoreCase) && Zeichen.IndexOf(cl.LeftOperand, "WHERE") == -1) cl.LeftOperand = "WHERE";
        }

        // IS-Command
        if (Zeichen.Eq("IS", cl.Operator))
        {
          // Only NULL or NOT NULL (trimmed, any case) produce text; any other IS value adds
          // nothing and no parameter.
          string isValue = cl.Value.Trim().ToUpperInvariant();
          if (isValue == "NULL" || isValue == "NOT NULL")
            ret.Clause += " " + cl.LeftOperand + " " + GetFieldName(table.Name, column.Name) + " " + cl.Operator + " " + isValue + " ";
        }
        else if (column.ColumnType == ColumnType.String)
        {
          // Operator LIKE, statt == wenn column.ColumnType = ColumnType.String
          string uStart = "";
          string uEnd = "";
          // On Oracle, the column and the parameter are both wrapped in UPPER(...).
          if (DataConnection != null && DataConnection.Vendor == DatabaseVendor.Oracle)
          {
            uStart = "UPPER(";
            uEnd = ")";
          }
          string opL = cl.LeftOperand + " " + uStart + GetFieldName(table.Name, column.Name) + uEnd;
          string opR = uStart + paramName + uEnd + cl.RightOperand;
          string op = cl.Operator;
          string clVal = cl.Value;
          // "=" and LIKE become LIKE, and the value is wrapped in % unless it already has one, so
          // Name = abc searches "%abc%". "==" becomes an exact "=", and other operators pass
          // through.
          if (cl.Operator == "=" || Zeichen.Eq(cl.Operator, "LIKE"))
          {
            op = " LIKE ";
            if (Zeichen.IndexOf(cl.Value, "%") == -1) clVal = "%" + cl.Value + "%";
          }
          else
          {
            if (op == "==") op = "=";
          }
          ret.Add(paramName, clVal);
          ret.Clause += " " + opL + op + opR;
        }
        else  // Operator == 
        {
          // val stays null when the value does not parse for the column's type or the type is none
          // handled here. That case goes to the foreign-table or carry-over branch below.
          object val = null;
          if (column.ColumnType == ColumnType.Int32)
          {
            int inum;
            if (int.TryParse(cl.Value, out inum))
            {
              val = inum;
            }
          }
          if (column.ColumnType == ColumnType.DateTime)
          {
            DateTime da = DateTime.MinValue;
            if (DateTime.TryParse(cl.Value, out da))
            {
              val = da;
            }
          }
          if (column.ColumnType == ColumnType.Boolean)
          {
            // Words in the first list give true and words in the second give false; anything else
            // goes through bool.TryParse.
            if (Zeichen.IsEntry(cl.Value, "ja,true,wahr,1,yes,j,t,w,y")) val = true;
            else if (Zeichen.IsEntry(cl.Value, "nein,false,true,0,no,nicht,n,f")) val = false;
            else
            {
              bool b;
              if (bool.TryParse(cl.Value, out b)) val = b;
            }
          }
          if (column.ColumnType == ColumnType.Decimal)
          {
            decimal db;
            if (decimal.TryParse(cl.Value, out db))
            {
              val = db;
            }
          }
          if (column.ColumnType == ColumnType.Double)
          {
            double db;
            if (double.TryParse(cl.Value, out db))
            {
              val = db;
            }
          }
          if (column.ColumnType == ColumnType.Guid)
          {
            Guid id = Guid.Empty;
            if (Guid.TryParse(cl.Value, out id))
            {
              val = id;
            }
          }

          // A date compared with "=" matches the whole day: a value on day D at 14:30 becomes
          // field >= D 00:00 AND field < D+1 00:00, with parameters paramName+"1" and
          // paramName+"2".
          if (val != null && column.ColumnType == ColumnType.DateTime && cl.Operator == "=")
          {
            DateTime dat = ((DateTime)val).Date;
            DateTime da2 = dat.AddDays(1);
            ret.Clause += string.Format(" {0} {1} >= {3}1 AND {4} < {3}2 {5}",
                                          new object[] { cl.LeftOperand, GetFieldName(table.Name, column.Name),
                                                         GetFieldName(table.Name, column.Name),
                                                         paramName, GetFieldName(table.Name, column.Name), cl.RightOperand });
            ret.Add(paramName + "1", dat);
            ret.Add(paramName + "2", da2);
          }
          else
          {
            //======= search in foreign tables ======
            if (prop != null && cl.Operator != "==" && prop.ForeignProperty != null &&
                (DataConnection == null || DataConnection.Number != "navision" && DataConnection.Vendor == DatabaseVendor.MsSql))
            {
              // Taken when the property has a ForeignProperty, the operator is not "==", and the
              // connection is absent or is MsSql with a Number other than "navision". The column
              // is matched against the first column of the foreign table through an IN subquery.
              IWebEntityFactory foreignFactory = (IWebEntityFactory)TypeUtil.GetValue(find.Manager, prop.ForeignProperty + "Factory");
              string keyName = DataEngine.LeftNameBracket + foreignFactory.DbmsTable.Columns[0].Name + DataEngine.RightNameBracket; // Column-Name des Keys
              ret.Clause += " " + cl.LeftOperand + " " + GetFieldName(table.Name, column.Name) + string.Format(" IN (SELECT {0} FROM {1} WHERE {2})",
                  new object[] { keyName,
                      DataEngine.LeftNameBracket + foreignFactory.DbmsTable.Name + DataEngine.RightNameBracket,
                      GetForeignClause(ret, foreignFactory, cl.Value, ref prmNum)
                  }) + cl.RightOperand;
            }
            else if (val != null)
            {
              // "==" is written as "=" and other operators are used as given; the parsed, typed
              // value is bound as the parameter.
              ret.Clause += " " + cl.LeftOperand + " " + GetFieldName(table.Name, column.Name) + " " +
                   (cl.Operator == "==" ? "=" : cl.Operator) + " " + paramName + cl.RightOperand;
              ret.Add(paramName, val);
            }
            else
            {
              // An unparsable value emits no text, but its left and right operands overwrite the
              // next clause's, so a connector like "AND (" or a ")" survives. On the last clause
              // only the right operand is appended, and only if some text already exists.
              if (n < Condition.Clauses.Count - 1 && !string.IsNullOrEmpty(cl.LeftOperand))
              {
                FindClause ncl = Condition.Clauses[n + 1];
                ncl.LeftOperand = cl.LeftOperand;
              }
              if (n < Condition.Clauses.Count - 1 && !string.IsNullOrEmpty(cl.RightOperand))
              {
                FindClause ncl = Condition.Clauses[n + 1];
                ncl.RightOperand = cl.RightOperand;
              }
              if (n == Condition.Clauses.Count - 1 && !string.IsNullOrWhiteSpace(ret.Clause))
              {
                ret.Clause += cl.RightOperand;
              }
            }
          }
        }
      }
    }

    // Without any clause text, a pool of more than one entity returns null unless the condition is
    // "*". A "*" condition or a single-entity pool still queries without a filter.
    if (string.IsNullOrWhiteSpace(ret.Clause) && Zeichen.Ne(Condition.Conditions, "*") && find.FindPool.Entities.Count > 1) return null;

    // Custom SQL fields also set From to schema.table.
    if (!string.IsNullOrWhiteSpace(Condition.SqlFields))
    {
      ret.Fields = Condition.SqlFields;
      ret.From = table.TABLE_SCHEMA + "." + table.Name;
    }
    if (!string.IsNullOrWhiteSpace(Condition.OrderBy)) ret.OrderBy = Condition.OrderBy;
    if (Condition.MaxResult > 0) ret.MaxResult = Condition.MaxResult;
    ret.Cascading = Condition.Cascading;

    return ret;
  }

  /// <summary>
  /// Builds an OR list over the foreign table's property columns, skipping byte[] properties.
  /// String columns get LIKE "%value%", and numeric columns get "= value" only when the value
  /// parses as decimal. Parameters go into the outer where-clause so they travel with the main
  /// query.
  /// </summary>
  private string GetForeignClause(SqlWhereClause where, IWebEntityFactory factory, string value, ref int prmNum)
  {
    string ret = "";
    EntityFieldSortedList eList = factory.Properties;
    Table table = factory.DbmsTable;
    foreach (EntityField prop in eList.Values)
    {
      Column col = table.Columns.Find(x => Zeichen.Eq(x.Name, prop.FieldName));
      if (col == null || prop.TypeName == "byte[]") continue;

      string paramName = GetParamName(table.Name, prop.FieldName, ref prmNum);
      string fieldName = DataEngine.LeftNameBracket + prop.FieldName + DataEngine.RightNameBracket;
      if (col.ColumnType == ColumnType.String)
      {
        ret += (ret != "" ? " OR " : "");
        ret += string.Format("{0} LIKE {1}", fieldName, paramName);
        where.Add(paramName, "%" + value + "%");
      }
      if (col.ColumnType == ColumnType.Int32 || col.ColumnType == ColumnType.FormulaInt || col.ColumnType == ColumnType.Decimal || col.ColumnType == ColumnType.Double)
      {
        decimal zahl = -1;
        if (decimal.TryParse(value, out zahl))
        {
          ret += (ret != "" ? " OR " : "");
          ret += string.Format("{0} = {1}", fieldName, paramName);
          where.Add(paramName, zahl);
        }
      }
    }
    return ret;
  }

  protected string GetParamName(string tName, string cName, ref int prmNum)
  {
    string ret = "@" + tName + "_" + cName + prmNum++;
    for (int c = 0; c < ret.Length; c++)
    {
      char ch = ret[c];
      if (char.IsWhiteSpace(ch) || (ch < '0' || ch > '9') && (ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') && "@$_".IndexOf(ch) == -1)
      {
        ret = ret.Replace(ch, '_');
      }
    }
    // On Oracle, names longer than 29 characters are rebuilt by dropping one more leading
    // character of table and column per pass, keeping at least the last character of each and
    // using the already incremented counter. Underscores directly after "@" are then removed.
    if (DataConnection != null && DataConnection.Vendor == DatabaseVendor.Oracle)
    {
      int prmLng = 1;
      while (ret.Length > 29)
      {
        ret = "@" + (tName.Length > prmLng ? tName.Substring(prmLng) : tName.Substring(tName.Length - 1)) + "_" + (cName.Length > prmLng ? cName.Substring(prmLng) : cName.Substring(cName.Length - 1)) + prmNum;
        prmLng++;
      }
      while (ret[1] == '_') ret = "@" + ret.Substring(2);
    }
    return ret;
  }

  /// <summary>
  /// Quotes both parts with the engine's bracket characters: table Orders, column Id gives
  /// [Orders].[Id] for an engine using square brackets.
  /// </summary>
  protected string GetFieldName(string t, string c)
  {
    return DataEngine.LeftNameBracket + t + DataEngine.RightNameBracket + "." + DataEngine.LeftNameBracket + c + DataEngine.RightNameBracket;
  }

  /// <summary>
  /// Resolved on every access from the current connection, and the MsSql engine is used when there
  /// is none.
  /// </summary>
  private IDataEngine DataEngine
  {
    get
    {
      IDataEngine eng = DataConnection == null ? DataEngineList.GetEngine(DatabaseVendor.MsSql) : DataEngineList.GetEngine(DataConnection.Vendor);
      return eng;
    }
  }

  /// <summary>
  /// evaluates the find and fills the delivered entities
  /// </summary>
  public virtual void Evaluate(Find find, SqlWhereClause where = null)
  {
    // A where-clause passed in skips building, but then Factory must already be set by an earlier
    // GetWhereClause. A null result means there is nothing to query, and Items is left unchanged.
    if (where == null) where = GetWhereClause(find);
    if (where == null) return;
    OnPreGetEntities(where);
    Items = Factory.GetEntities(where);
  }

  /// <summary>
  /// Overridable hook that runs just before the fetch and may alter the where-clause; empty here.
  /// </summary>
  public virtual void OnPreGetEntities(SqlWhereClause where)
  {
  }

  /// <summary>
  /// splits a find pattern into tokens
  /// </summary>
  public static List<string> GetTokens(string pattern)
  {
    // Splits into parentheses, runs of <, > and =, space-delimited AND/OR/NOT, quoted strings,
    // bare words and whitespace. Whitespace is dropped, "WHERE" is prepended before the first
    // token, and quotes and spaces are trimmed. "Name = 'a b'" gives WHERE, Name, =, a b.
    List<string> ret = new List<string>();
    Regex regex = new Regex("([(]|[)]|[<>=]+| AND | OR | NOT |'[^']*'|\"[^\"]+\"|[^<>=() \t\r\n\"']+|[ \t\r\n]+)", RegexOptions.IgnoreCase);
    MatchCollection matches = regex.Matches(pattern);
    for (int i = 0; i < matches.Count; i++)
    {
      Match match = matches[i];
      if (string.IsNullOrWhiteSpace(match.Value)) continue;
      if (ret.Count == 0) ret.Add("WHERE");
      ret.Add(match.Value.Trim('\'', '"', ' '));
    }
    return ret;
  }
}

//======================================================================
/// <summary>
/// Liste der Suchergebnisse
/// </summary>
[CollectionDataContract]
public class FindResultList : List<FindResult>
{
}

//--------------------------------------------------------------------------------------
// Find-Clause
public class FindClause
{
  /// <summary>
  /// The value "ALL" marks a clause that GetWhereClause expands over all of the condition's fields.
  /// </summary>
  public string FieldName = null;
  public string Value = null;
  public string LeftOperand = "";
  public string RightOperand = "";
  /// <summary>
  /// The "=" default means a LIKE search with wildcards for string columns.
  /// </summary>
  public string Operator = "=";
}

public class FindClauseList : List<FindClause>
{
  public FindClauseList()
  {
  }

  /// <summary>
  /// Parses left to right: "(", WHERE, OR, AND and NOT are appended to the pending clause's left
  /// operand, and ")" to the last completed clause's right operand. A comparison sets the operator,
  /// the first other token is the field, and the next completes the clause. "(Name = a OR City =
  /// b)" gives Name with left " WHERE (", and City with left " OR" and right " )".
  /// </summary>
  public FindClauseList(string pattern)
  {
    List<string> tokens = FindResult.GetTokens(pattern);

    FindClause clause = new FindClause();
    // Exactly two tokens means the pattern is one bare term such as "abc", which becomes an ALL
    // clause with left operand WHERE.
    if (tokens.Count == 2)
    {
      clause.LeftOperand = tokens[0];
      clause.FieldName = "ALL";
      clause.Value = tokens[1];
      Add(clause);
    }
    else
    {
      int CmpOp = 0;
      FindClause lastClause = clause;
      for (int i = 0; i < tokens.Count; i++)
      {
        string node = tokens[i];
        if (Zeichen.IsEntry(node, "(,WHERE,OR,AND,NOT"))
        {
          clause.LeftOperand += " " + node;
          continue;
        }
        else if (")".IndexOf(node) >= 0)
        {
          lastClause.RightOperand += " " + node;
          continue;
        }
        else if (Zeichen.IsEntry(node, "=,==,<=,>=,<,>,<>")) // CmpOps
        {
          CmpOp++;
          clause.Operator = node;
          continue;
        }
        else if (string.IsNullOrEmpty(clause.FieldName))
        {
          clause.FieldName = node;
          continue;
        }
        else
        {
          clause.Value = node;
          Add(clause);
          lastClause = clause;
          clause = new FindClause();
          continue;
        }
      }
      // A pattern without any comparison operator is kept whole as the value of one ALL clause
      // with an empty left operand, so "foo bar" searches for "foo bar".
      if ((CmpOp == 0 && !string.IsNullOrWhiteSpace(pattern)))  // "Fragment" -> ( *<field>=<value> )
      {
        Clear();
        clause = new FindClause();
        clause.FieldName = "ALL";
        clause.Value = pattern;
        Add(clause);
      }
    }
  }
}

//--------------------------------------------------------------------------------------
// FindPool
public class FindPoolEntity
{
  public string EntityName = null;       // Name der Entity
  public string Title = null;            // alternativer Name für die GUI
  public string SqlFields = null;        // SQL-Felder-Liste in der Form " Feld [{AS} Alias] [, Feld [AS Alias]]"
  public string MergField = null;        // Feld für Merge-Abfragen
  public string OrderBy = null;          // Order für die Find-Result-Bildung (für getrennte Ausgaben in Search)
  /// <summary>
  /// The constructor substitutes FindResult when none is given.
  /// </summary>
  public Type FindResultType = null;

  public int SortOrder = 0;
  public SortedList<string, string> PairingList = new SortedList<string, string>();

  /// <summary>
  /// Constructor
  /// </summary>
  public FindPoolEntity(string entityName, string title, string mergField, Type findResultType = null)
  {
    EntityName = entityName;
    // The title falls back to the entity name when none is given.
    Title = title ?? entityName;
    MergField = mergField;
    FindResultType = findResultType ?? typeof(FindResult);
  }
}

public class FindPoolEntityList : List<FindPoolEntity>
{
  public FindPoolEntity Add(string entityName, string title, string mergField, Type findResultType = null)
  {
    FindPoolEntity ac = new FindPoolEntity(entityName, title, mergField, findResultType);
    ac.MergField = mergField;
    base.Add(ac);
    return ac;
  }

  /// <summary>
  /// Uses the entity name as the title and sets no merge field.
  /// </summary>
  public FindPoolEntity Add(string entityName, Type findResultType)
  {
    FindPoolEntity ac = new FindPoolEntity(entityName, entityName, null, findResultType);
    base.Add(ac);
    return ac;
  }
}

public class FindPool
{
  public FindPoolEntityList Entities = new FindPoolEntityList();

  public EntityFieldList AdditionalFields = new EntityFieldList();

  public ValuePairSortedList InitialFieldValues = new ValuePairSortedList();

  public string Reason = "find";

  public FindPool() { }

  public FindPool(string groupName)
  {
    GroupName = groupName;
  }

  public virtual string GroupName { get; set; }

  /// <summary>
  /// Enumerable.First throws InvalidOperationException when no entity name matches.
  /// </summary>
  public FindPoolEntity GetEntity(string name)
  {
    return Entities.First(x => Zeichen.Eq(x.EntityName, name));
  }

  /// <summary>
  /// A null title falls back to the entity name in the FindPoolEntity constructor.
  /// </summary>
  public FindPoolEntity AddEntity(string entityName, string title = null, Type findResultType = null)
  {
    return Entities.Add(entityName, title, null, findResultType);
  }

  public FindPoolEntity AddEntity(string entityName, string title, string mergeField, Type findResultType = null)
  {
    return Entities.Add(entityName, title, mergeField, findResultType);
  }

  public FindPoolEntity AddEntity(string entityName, string title, string mergeField, string orderBy, Type findResultType = null)
  {
    FindPoolEntity ac = Entities.Add(entityName, title, mergeField, findResultType);
    ac.OrderBy = orderBy;
    return ac;
  }

  /// <summary>
  /// Resolves to the (string, string, Type) overload, with the entity name as the title.
  /// </summary>
  public FindPoolEntity AddEntity(string entityName, Type findResultType)
  {
    return AddEntity(entityName, entityName, findResultType);
  }

  public void AddField(EntityField field)
  {
    if (field != null) AdditionalFields.Add(field);
  }

  /// <summary>
  /// Overridable hooks for search stages, empty here.
  /// </summary>
  public virtual void OnPreGetFindPool(EntityManager manager)
  {
  }

  public virtual void OnPreFindResult(Find find)
  {
  }

  public virtual void OnPreGetFindResult(Find find)
  {
  }

  /// <summary>
  /// Returns true unless overridden.
  /// </summary>
  public virtual bool OnPreExecute(Find find)
  {
    return true;
  }

  public virtual void OnGetFindResult(Find find)
  {
  }
}
}
