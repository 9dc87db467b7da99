/*
 * Defines a WCF client for one SOAP operation, FindItem, and the XML-serialized types its request
 * and reply carry. A caller builds a FindItemRequest whose body is a FindItemType (item shape, a
 * CalendarView window, parent folder ids and a traversal mode) and passes it to
 * ExchangeServicePortTypeClient.FindItem. The client sends it through the channel that ClientBase
 * opens for the given binding and address. The reply is read as FindItemResponse, then down
 * through ResponseMessages, each FindItemResponseMessage, its RootFolder and Items, to
 * CalendarItem elements. Because the operation uses XmlSerializerFormat, the XmlType, XmlElement
 * and XmlAttribute attributes, not the C# names, decide the element names, namespaces and order on
 * the wire.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// Client for the Exchange Web Services FindItem operation (SOAP 1.1), holding only the types and
// members the legacy calendar service reads and writes.
namespace Exchange365WS
{
    /// <summary>
    /// Kept as const strings so they can be used inside attribute arguments below.
    /// </summary>
    internal static class EwsNamespaces
    {
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }

    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// The SOAP action is the messages namespace plus "/FindItem"; ReplyAction "*" accepts a
        /// reply carrying any action.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        /// <summary>
        /// Binding and address are always given here, so no endpoint configuration is needed to
        /// build the client.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Faults and transport errors from the channel reach the caller as exceptions.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// The SOAP headers other than DateTimePrecision (impersonation, security context, culture,
    /// server version, time zone) are not sent; callers pass null for them.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        /// <summary>
        /// Being an enum, this header always has a value; left unset it is Seconds, the first
        /// member.
        /// </summary>
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        /// <summary>
        /// The request is unwrapped, so the FindItem element sits directly in the SOAP body.
        /// </summary>
        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// A member cannot share its enclosing class's name, so the FindItemResponse element is
        /// mapped onto FindItemResponse1 through Name.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0)]
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// Typed as object but mapped only for CalendarViewType, which is written as a CalendarView
        /// element.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)]
        public object Item;

        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;

        /// <summary>
        /// Written as an attribute; left unset it is Shallow.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned;

        /// <summary>
        /// XmlSerializer writes MaxEntriesReturned only while this flag is true; XmlIgnore keeps
        /// the flag itself out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;

        /// <summary>
        /// The DateTime's Kind decides whether a zone suffix is written with the value.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    /// <summary>
    /// XmlInclude lets the serializer write and read the derived folder id where the base type is
    /// declared.
    /// </summary>
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Enum member names are written as the XML text, which is why this one is lowercase; it is
        /// the only folder name available.
        /// </summary>
        calendar
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Each FindItemResponseMessage element is read as FindItemResponseMessageType, stored in
        /// the base-typed array.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        [XmlElement(Order = 0)]
        public string MessageText;

        /// <summary>
        /// Kept as a string, so any response code the server sends can be read.
        /// </summary>
        [XmlElement(Order = 1)]
        public string ResponseCode;

        /// <summary>
        /// Read from an attribute; a value outside Success, Warning and Error fails
        /// deserialization.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        [XmlElement(Order = 0)]
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// CalendarItem elements become CalendarItemType objects in an ItemType array.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items;
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        [XmlElement(Order = 0)]
        public ItemIdType ItemId;

        [XmlElement(Order = 1)]
        public string Subject;

        [XmlArray(Order = 2)]
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        [XmlElement(Order = 0)]
        public DateTime Start;

        [XmlElement(Order = 1)]
        public DateTime End;

        /// <summary>
        /// Start and End are read as DateTime; whether a zone is applied depends on the text the
        /// server sends.
        /// </summary>
        [XmlElement(Order = 2)]
        public bool IsAllDayEvent;

        [XmlElement(Order = 3)]
        public string Location;
    }
}
