// Stand-in for Exchange365WS, the generated client of the Exchange web service: only the members
// that the part uses, sent over WCF as a SOAP FindItem call.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    [ServiceContract(Namespace = Messages.Namespace)]
    [XmlSerializerFormat]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = Messages.Namespace + "/FindItem")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
    {
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    internal static class Messages
    {
        public const string Namespace = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        public FindItemRequest()
        {
        }

        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
            object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }

        [MessageHeader(Namespace = Messages.Namespace)]
        public DateTimePrecisionType DateTimePrecision { get; set; }

        [MessageBodyMember(Namespace = Messages.Namespace, Order = 0)]
        public FindItemType FindItem { get; set; }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Messages.Namespace, Order = 0)]
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public enum DateTimePrecisionType { Seconds, Milliseconds }

    public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

    public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }

    public enum DistinguishedFolderIdNameType { Calendar }

    public enum ResponseClassType { Success, Warning, Error }

    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public object Item { get; set; }
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType))]
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }
        [XmlAttribute]
        public DateTime StartDate { get; set; }
        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    public abstract class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }
        public string ResponseCode { get; set; }
        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        [XmlArrayItem("String")]
        public string[] Categories { get; set; }
    }

    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
    }
}
