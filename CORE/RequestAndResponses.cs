/*
 * Defines the plain request and response shapes passed between the synchronizer, its clients and
 * the core. MessageResponse carries success and a message, with a factory for each case.
 * KeyResponse answers item writes and carries the item's key on the client. The email, query
 * filter and query result classes only hold values.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CORE.RequestAndResponses
{
    public class MessageResponse
    {
        public Boolean IsGood { get; set; }
        public String Message { get; set; }

        public static MessageResponse IsSuccessful()
        {
            // Message stays null on success.
            return new MessageResponse() { IsGood = true };
        }

        public static MessageResponse HasFailed(String message)
        {
            return new MessageResponse() { IsGood = false, Message = message };
        }
    }

    public class KeyResponse
    {
        /// <summary>
        /// True when the write succeeded; DataSynchronizer fills it from MessageResponse.IsGood,
        /// and ErrorMessage from its Message.
        /// </summary>
        public Boolean Compete { get; set; }
        public String ErrorMessage { get; set; }
        public String UniqueId { get; set; }
    }

    public class EmailSendRequest
    {
        public String Template { get; set; }
        public String Subject { get; set; }
        public Dictionary<String, Object> Parameters { get; set; }
        public String ToEmail { get; set; }
    }

    public class QueryFieldFilterInfo
    {
        public String FieldName { get; set; }
        public String Value { get; set; }

        public static QueryFieldFilterInfo EqualsValue(String fieldName, String value)
        {
            return new QueryFieldFilterInfo() { FieldName = fieldName, Value = value };
        }
    }

    public class QueryFilterInfo
    {
        public String ResourceName { get; set; }
        public Int32 PageNumber { get; set; }
        public Int32 NumberPerPage { get; set; }
        public Boolean UseFacilityAccess { get; set; }
        public Boolean UseHotDate { get; set; }
    }

    public class QueryResult
    {
        public List<JObject> Data { get; set; }
    }
}
