/*
 * Holds the repository item models: a base item with keys, creation date and errors, and
 * test-order and report items built on it. The base item keeps the keys of every client in one
 * ClientKey string, which GetClientKey reads and UpsertClientKey replaces.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CORE.Repositories
{
    /// <summary>
    /// Properties are written with camel-case JSON names, so Key becomes "key".
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class BaseRepositoryItem
    {
        public String Key { get; set; } = "";
        public String Id { get; set; } = "";
        public String ClientKey { get; set; } = "";
        public DateTime CreationDate { get; set; }
        public List<String> Errors { get; set; } = new List<String>();

        // ClientKey holds one key for each client: <Name|Key>*<Name2|Key2>
        public String GetClientKey(String clientName)
        {
            String prefix = "<" + clientName + "|";
            // The client name is matched ignoring case. With "<Lab|42>*<Shop|7>",
            // GetClientKey("lab") finds "<Lab|42>", cuts the 5-character prefix to leave "42>",
            // and trims to "42". A client with no entry, or a null ClientKey, gives "".
            String part = (ClientKey ?? "").Split('*').FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (part == null)
                return "";
            return part.Substring(prefix.Length).TrimEnd('>');
        }

        public void UpsertClientKey(String clientName, String key)
        {
            String prefix = "<" + clientName + "|";
            // Every entry for this client, whatever its case, is dropped and the new one is
            // appended last, written with the name as passed. For example,
            // UpsertClientKey("shop","9") on "<Shop|7>*<Lab|42>" gives "<Lab|42>*<shop|9>".
            List<String> parts = (ClientKey ?? "").Split(new Char[] { '*' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            parts.Add(prefix + key + ">");
            ClientKey = String.Join("*", parts);
        }
    }

    public static class TestOrderStatus
    {
        public const String Complete = "Complete";
    }

    public class TestOrderInfo : BaseRepositoryItem
    {
        public String Outcome { get; set; }
        public String OutcomePending { get; set; }
        public String Status { get; set; }
    }

    public class ReportInfo : BaseRepositoryItem
    {
        public String AttachedToClientKey { get; set; }
        public String AttachedToEntity { get; set; }
        public String AttachedToKey { get; set; }
        public String AttachedToRepo { get; set; }
        public String TypeOfReport { get; set; }
        public String Outcome { get; set; }
        public DateTime DateReceived { get; set; }
        public Byte[] AttachmentFileBytes { get; set; }
    }

    public class RepositoryItemKeyInfo
    {
        public String ClientKey { get; set; }
        public String ClientName { get; set; }
        public String RepoName { get; set; }
        public String Key { get; set; }
    }
}
