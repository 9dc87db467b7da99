/*
 * Fetches calendar items from an Exchange Web Services endpoint using a username and password over
 * HTTP basic authentication. GetCalendarItems builds the transport-secured binding, the client and
 * a calendar view limited to a date range. It then hands these to ReadCalendarItems, which sends
 * one FindItem request against the calendar folder. ReadCalendarItems either turns a non-success
 * reply into an exception or returns the items found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var httpsAddress = new Uri(AuthenticationConstants.EwsAddress);
            // Transport mode means the channel itself must be TLS-secured, and the client sends
            // the user name and password below as a basic authentication header.
            var binding = new BasicHttpBinding {Security = {Mode = BasicHttpSecurityMode.Transport, Transport = {ClientCredentialType = HttpClientCredentialType.Basic}}};

            var endpointAddress = new EndpointAddress(httpsAddress);
            // The client is disposed when GetCalendarItems returns; that is fine because
            // ReadCalendarItems finishes the FindItem call before returning, so the returned
            // sequence no longer needs the client.
            using var serviceClient = new ExchangeServicePortTypeClient(binding, endpointAddress);

            serviceClient.ClientCredentials.UserName.UserName = username;
            serviceClient.ClientCredentials.UserName.Password = password;

            // The reply is capped at 100 entries; MaxEntriesReturnedSpecified must be true or the
            // serializer omits the cap from the request.
            var calendarViewType = new CalendarViewType {StartDate = @from, EndDate = to, MaxEntriesReturned = 100, MaxEntriesReturnedSpecified = true};

            return ReadCalendarItems(serviceClient, calendarViewType);
        }

        /// <summary>
        /// Builds a shallow FindItem request over the mailbox calendar folder with the default item
        /// shape, sends it synchronously and checks only the first response message.
        /// </summary>
        private static IEnumerable<CalendarItemType> ReadCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType requestCalendarViewType)
        {
            var folderMessageRequest = new FindItemType();
            var itemShape = new ItemResponseShapeType() {BaseShape = DefaultShapeNamesType.Default};
            folderMessageRequest.ParentFolderIds = new[] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType)folderMessageRequest.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            folderMessageRequest.Traversal = ItemQueryTraversalType.Shallow;
            folderMessageRequest.ItemShape = itemShape;
            folderMessageRequest.Item = requestCalendarViewType;

            FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, folderMessageRequest));
            // Any result other than Success, including warnings, becomes a generic Exception with
            // the text "code: message".
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format("{0}: {1}", response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            }

            var items = (ArrayOfRealItemsType)((FindItemResponseMessageType)(response.FindItemResponse1.ResponseMessages.Items[0])).RootFolder.Item;
            // A successful reply with no matching items carries a null array, which becomes an
            // empty one here.
            if(items.Items == null)
                return new CalendarItemType[0];

            // The cast is lazy, so an item that is not a CalendarItemType throws
            // InvalidCastException only when the caller enumerates it.
            return items.Items.Cast<CalendarItemType>();
        }

    }
}
