/*
 * Fetches the signed-in user's calendar items for a time range from Exchange Web Services over
 * SOAP. The public method builds a one-off client with HTTP Basic credentials over HTTPS and a
 * calendar view for the range. The private overload sends a FindItem request against the calendar
 * folder and turns the first response message into items or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        /// <summary>
        /// Gets exchange calendar items using EWS API.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            // The EXCHANGE_EWS_URL environment variable overrides the Office 365 endpoint; a value
            // that is not a valid absolute URI makes the Uri constructor throw before any client
            // exists.
            var endpoint = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx");

            // Transport mode sends the SOAP call over HTTPS with the credentials in an HTTP Basic
            // header, so the endpoint must use the https scheme.
            var binding = new BasicHttpBinding()
            {
                Security =
                {
                    Mode = BasicHttpSecurityMode.Transport,
                    Transport = { ClientCredentialType = HttpClientCredentialType.Basic }
                }
            };

            var address = new EndpointAddress(endpoint);
            // A new client is built on each call and never reused, so each call gets its own
            // credentials.
            var client = new ExchangeServicePortTypeClient(binding, address);
            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            var calendarView = new CalendarViewType { StartDate = from, EndDate = to };
            calendarView.MaxEntriesReturned = int.MaxValue;
            // The XML serializer omits the optional limit unless its Specified flag is true, so
            // both lines are needed for the cap to be sent.
            calendarView.MaxEntriesReturnedSpecified = true;

            // The return value is lazy: the Cast runs when the caller enumerates the result. The
            // client is closed once answered, and aborted when the call fails.
            try
            {
                var response = GetCalendarItems(client, calendarView);
                client.Close();
                return response;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
        {
            // Shallow traversal reads only items directly in the default calendar folder, with the
            // default property set.
            var request = new FindItemType
            {
                Item = calendarView,
                ItemShape = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.Default },
                Traversal = ItemQueryTraversalType.Shallow,
                ParentFolderIds = new[] { new DistinguishedFolderIdType { Id = DistinguishedFolderIdNameType.calendar } }
            };

            // Only the date-time precision argument is given; every other header argument is left
            // null.
            var findRequest = new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, request);

            var response = client.FindItem(findRequest);

            // A single folder is queried, so only the first response message is checked; any class
            // other than Success throws with the server's code and text.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception($"Error retrieving calendar: {response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode} - {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");

            var calendarItems = ((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0])
                .RootFolder.Item as ArrayOfRealItemsType;

            // An empty range yields an empty array rather than null.
            if (calendarItems.Items == null)
                return new CalendarItemType[0];

            // Enumerating throws InvalidCastException if any returned item is not a calendar item.
            return calendarItems.Items.Cast<CalendarItemType>();
        }
    }
}
