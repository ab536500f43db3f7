/*
 * Serializable data contract grouping a ResultInfo, a field list, an entity and a reason text.
 */
using System.Runtime.Serialization;

namespace Zalvalin.Frame
{
  [DataContract]
  public class ValidationResult
  {
    [DataMember]
    public ResultInfo ResultInfo;

    [DataMember]
    public EntityFieldList Fields;

    [DataMember]
    public WebEntity Item; 

    [DataMember]
    public string Reason; 
  }
}
