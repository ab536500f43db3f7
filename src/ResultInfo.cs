using System.Linq;
using System.Runtime.Serialization;

namespace Zalvalin.Frame
{
  /// <summary>
  /// Enthält Aussagen von DB-Zugriffen im WebService-Dispatching (nicht im Client genutzt) <seealso cref="WebEntity.ResultInfo"/>
  /// </summary>
  [DataContract]
  public class ResultInfo
  {
    [DataMember]
    public bool IsValid = true;
    /// <summary>
    /// Indicates the severity level
    /// </summary>
    [DataMember]
    public ResultState ResultState = ResultState.Ok;
    /// <summary>
    /// explanations concerning ResultState, which is passed on the client
    /// </summary>
    [DataMember]
    public string Details = null;
    /// <summary>
    /// always return server's data, even in case of error. 
    /// this option is useful when potential errors are anticipated by client (PK violation, RI violation, version violation).
    /// in case actual error client does not profit from the option EntityOnly.
    /// </summary>
    [DataMember]
    public bool EntityOnly = false;

    /// <summary>
    /// Appends additional messages
    /// </summary>
    /// <param name="message"></param>
    public void Add(string message)
    { 
      // A null or whitespace-only Details is replaced rather than appended to, so no leading line
      // break appears.
      if (string.IsNullOrWhiteSpace(Details))
        Details = message;
      else
        Details = Details + "\r\n" + message; 
    }

    /// <summary>
    /// Nothing is recorded when the condition holds; otherwise the message is appended and the
    /// level applied.
    /// </summary>
    public void Verify(bool condition, string message, ResultState messageLevel = ResultState.Warning)
    {
      if (condition)
        return;

      Add(message);

      // Only raises the level, so a later milder message never lowers an earlier, more severe
      // state. Info, declared last, ranks between Ok and Warning.
      int[] severity = { 0, 2, 3, 1 };
      if (severity[(int)ResultState] < severity[(int)messageLevel])
        ResultState = messageLevel;
    }

    /// <summary>
    /// IsValid and EntityOnly are left as they are; only the message text and the level are reset.
    /// </summary>
    public void Clear()
    {
      Details = null;
      ResultState = ResultState.Ok;
    }
  }
}
