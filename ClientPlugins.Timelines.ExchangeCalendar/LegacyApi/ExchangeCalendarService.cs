/*
 * Fetches calendar items from an Exchange web service for a given account and date range. The
 * public method builds a basic HTTP binding and endpoint from values in the shared lookup tables.
 * It sets the username and password as client credentials and describes the range as a calendar
 * view. The private overload wraps that view in a find request, sends it and turns the response
 * into calendar items. A new client is created for each call and is closed on success or aborted
 * on failure.
 */
using System;
using System.Security.Cryptography;
using ClientPlugins.Timelines.ExchangeCalendar;

using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // The service address, the security mode and the credential type all come from the
            // lookup tables, so changing the endpoint or the authentication means changing table
            // entries rather than this code.
            System.Uri address = new System.Uri(StringLookup.LookupString(35610));
            System.ServiceModel.BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding();
            binding.Security.Mode = (System.ServiceModel.BasicHttpSecurityMode)ArrayLookup.GetInt(2);
            binding.Security.Transport.ClientCredentialType = (System.ServiceModel.HttpClientCredentialType)ArrayLookup.GetInt(2);
            EndpointAddress endpointAddress = new EndpointAddress(address, Array.Empty<System.ServiceModel.Channels.AddressHeader>());
            var client = new Exchange365WS.ExchangeServicePortTypeClient(binding, endpointAddress);
            // ClientCredentials can't be changed once the client opens its channel, which happens
            // on the first call, so these assignments have to come before the request is sent.
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            // MaxEntriesReturnedSpecified must be true for the serializer to send
            // MaxEntriesReturned at all; it is true whenever that table entry is non-zero.
            var view = new Exchange365WS.CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = ArrayLookup.GetInt(16),
                MaxEntriesReturnedSpecified = (ArrayLookup.GetInt(2) != 0),
            };
            // The server call happens here, inside this method, so failures surface directly from
            // it rather than during enumeration. The client is closed after the call, or aborted
            // when the call fails.
            try
            {
                var items = GetCalendarItems(client, view);
                client.Close();
                return items;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }

        /// <summary>
        /// Builds a FindItem request over a single distinguished folder and sends it synchronously,
        /// then either throws with the server's code and text or returns the items found.
        /// </summary>
        private static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(Exchange365WS.ExchangeServicePortTypeClient client, Exchange365WS.CalendarViewType view)
        {
            var request = new Exchange365WS.FindItemType();
            request.Traversal = (Exchange365WS.ItemQueryTraversalType)ArrayLookup.GetInt(3);
            var itemProperties = new Exchange365WS.ItemResponseShapeType();
            itemProperties.BaseShape = (Exchange365WS.DefaultShapeNamesType)ArrayLookup.GetInt(8);
            request.ItemShape = itemProperties;
            // The folder array is sized and indexed from the table; the slot is filled first, and
            // its Id is then set through ParentFolderIds, which refers to the same array.
            var folderIds = new Exchange365WS.DistinguishedFolderIdType[ArrayLookup.GetInt(2)];
            folderIds[ArrayLookup.GetInt(3)] = new Exchange365WS.DistinguishedFolderIdType();
            request.ParentFolderIds = folderIds;
            ((Exchange365WS.DistinguishedFolderIdType)request.ParentFolderIds[ArrayLookup.GetInt(3)]).Id = (Exchange365WS.DistinguishedFolderIdNameType)ArrayLookup.GetInt(3);
            request.Item = view;
            // Only the precision argument and the request body are supplied; passing null for the
            // other constructor arguments leaves them unset on the request.
            var response = client.FindItem(
                new Exchange365WS.FindItemRequest(
                    null,
                    null,
                    null,
                    null,
                    (Exchange365WS.DateTimePrecisionType)ArrayLookup.GetInt(3),
                    null,
                    request
                )
            );
            // Only one response message, picked by the table index, is checked; a result other
            // than success becomes an exception whose text is formatted with the response code and
            // the message text.
            if (response.FindItemResponse1.ResponseMessages.Items[ArrayLookup.GetInt(3)].ResponseClass != Exchange365WS.ResponseClassType.Success)
            {
                throw new System.Exception(
                    string.Format(
                        StringLookup.LookupString(36076),
                        response.FindItemResponse1.ResponseMessages.Items[ArrayLookup.GetInt(3)].ResponseCode,
                        response.FindItemResponse1.ResponseMessages.Items[ArrayLookup.GetInt(3)].MessageText
                    )
                );
            }
            // The root folder's item is cast to the real-items array type, so a response carrying
            // a different item type throws InvalidCastException here.
            var items = (Exchange365WS.ArrayOfRealItemsType)((Exchange365WS.FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[ArrayLookup.GetInt(3)]).RootFolder.Item;
            // A missing Items array yields a newly allocated array instead of null, so the caller
            // can enumerate the result without a null check.
            if (!(items.Items != null))
            {
                return new Exchange365WS.CalendarItemType[ArrayLookup.GetInt(3)];
            }
            // Cast is lazy, so an element that isn't a calendar item throws only when enumeration
            // reaches it, not here.
            return items.Items.Cast<Exchange365WS.CalendarItemType>();

        }
    }
}
