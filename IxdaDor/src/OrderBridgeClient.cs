/*
 * Sends a locally saved order to a configured HTTP endpoint and keeps one JSON state record per
 * order so that repeated submissions reuse the same private token and stop once the server
 * confirms. The constructor fixes the storage folders under the data root. FindExisting searches
 * state records, then raw orders, for a waste-reset order matching a session. Submit checks the
 * order file against its internal copy, loads or creates the state record, posts email, base64
 * order bytes and token, and marks the record persisted on a valid receipt. The endpoint is
 * re-read from the package settings on every use.
 */
namespace IxdaDor
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Linq;

    public sealed class OrderBridgeClient
    {
        /// <summary>
        /// root locates settings/shop.json, data is dataRoot/commerce and holds the orders
        /// subfolder, and folder holds the per-order state records.
        /// </summary>
        private readonly string root;
        private readonly string data;
        private readonly string folder;

        public OrderBridgeClient(string packageRoot, string dataRoot)
        {
            root = packageRoot;
            data = Path.Combine(dataRoot, "commerce");
            folder = Path.Combine(data, "order-bridge");
            // Creates commerce and order-bridge together, so the later Directory.GetFiles on
            // folder does not fail on a fresh data root.
            Directory.CreateDirectory(folder);
        }

        public static void CheckEmail(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 254 || !Regex.IsMatch(value.Trim(), @"^[^\s@<>""']+@[^\s@<>""']+\.[^\s@<>""']+$"))
                throw new InvalidDataException("Neispravan kontakt mejl / Invalid contact email.");
        }

        private string StatePath(string id)
        {
            // The id is validated by GrantRules.Id before it becomes part of a file name, giving
            // folder/<id>.json.
            if (!GrantRules.Id(id))
                throw new InvalidDataException("Invalid order ID.");
            return Path.Combine(folder, id + ".json");
        }

        public string InternalOrderPath(string id)
        {
            if (!GrantRules.Id(id))
                throw new InvalidDataException("Invalid order ID.");
            return Path.Combine(data, "orders", id + ".json");
        }

        public OrderRequest ReadExisting(string id)
        {
            OrderRequest request = Json.Read<OrderRequest>(File.ReadAllText(InternalOrderPath(id), Encoding.UTF8));
            GrantRules.CheckOrder(request);
            // The file name and the OrderId stored inside must agree, so a renamed or copied order
            // file is rejected.
            if (request.OrderId != id)
                throw new InvalidDataException("Order ID mismatch.");
            return request;
        }

        public OrderBridgeRecord FindExisting(SessionRecord session, string installationId)
        {
            if (session == null)
                return null;
            // Newest first by write time, so the most recently touched match wins; any unreadable
            // record, or one whose order file fails ReadExisting, throws and ends the whole search
            // instead of being skipped.
            foreach (string path in Directory.GetFiles(folder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc))
            {
                try
                {
                    OrderBridgeRecord record = Json.Read<OrderBridgeRecord>(File.ReadAllText(path, Encoding.UTF8));
                    OrderRequest order = ReadExisting(record.OrderId);
                    if (order.InstallationId == installationId && order.Model == session.Model && order.Serial == session.Serial
                        && order.EngineHash == session.EngineHash && order.DatabaseHash == session.DatabaseHash && order.Operation == "WASTE_RESET")
                        return record;
                }
                catch (Exception error)
                {
                    throw new InvalidDataException("Saved order bridge record needs review / Sačuvani zahtev zahteva proveru: " + path, error);
                }
            }
            // Fallback for orders that never got a state record: the returned record carries only
            // the id, an empty Email and no token, and nothing is written to disk.
            string orders = Path.Combine(data, "orders");
            if (Directory.Exists(orders))
            {
                foreach (string orderPath in Directory.GetFiles(orders, "*.json").OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    OrderRequest order;
                    try
                    {
                        // The file name is used as the id, so ReadExisting both validates it and
                        // checks it against the content.
                        order = ReadExisting(Path.GetFileNameWithoutExtension(orderPath));
                    }
                    catch (Exception error)
                    {
                        throw new InvalidDataException("Saved order needs review / Sačuvani zahtev zahteva proveru: " + orderPath, error);
                    }
                    if (order.InstallationId == installationId && order.Model == session.Model && order.Serial == session.Serial
                        && order.EngineHash == session.EngineHash && order.DatabaseHash == session.DatabaseHash && order.Operation == "WASTE_RESET")
                        return new OrderBridgeRecord { OrderId = order.OrderId, Email = "", Persisted = false };
                }
            }
            return null;
        }

        private string ConfiguredEndpoint()
        {
            string path = Path.Combine(root, "settings", "shop.json");
            // A missing settings file or a blank OrderEndpoint means "not configured" and yields
            // an empty string.
            if (!File.Exists(path))
                return "";
            Dictionary<string, object> values = Json.Object(Json.Serializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)));
            string endpoint = (Json.Text(values, "OrderEndpoint") ?? "").Trim();
            if (endpoint.Length == 0)
                return "";
            Uri uri;
            // Accepts only an absolute URI without user info, query or fragment whose path ends in
            // the fixed desktop-orders suffix, over HTTPS or plain HTTP to a loopback host; plain
            // HTTP to any other host throws.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out uri) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
                || !uri.AbsolutePath.EndsWith("/v1/rm-reset-clean/desktop-orders", StringComparison.Ordinal)
                || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
                throw new InvalidDataException("Endpoint mora biti HTTPS ili lokalni testni loopback / HTTPS or local test loopback required.");
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Reads the settings file each time and can throw on a malformed endpoint instead of
        /// returning false.
        /// </summary>
        public bool HasConfiguredEndpoint { get { return ConfiguredEndpoint().Length > 0; } }

        private static string Sha(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        private static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);
            // 32 bytes encode to 44 base64 characters ending in one '='; trimming it and swapping
            // to the URL-safe alphabet leaves the 43 characters the state check requires.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public OrderBridgeResult Submit(OrderRequest order, string orderPath, string email)
        {
            GrantRules.CheckOrder(order);
            CheckEmail(email);
            email = email.Trim();
            byte[] orderBytes = File.ReadAllBytes(orderPath);
            byte[] internalBytes = File.ReadAllBytes(InternalOrderPath(order.OrderId));
            // The given file must equal the internal copy byte for byte, and its parsed form must
            // serialize the same as the order object passed in.
            if (!orderBytes.SequenceEqual(internalBytes) || Json.Write(Json.Read<OrderRequest>(Encoding.UTF8.GetString(orderBytes))) != Json.Write(order))
                throw new InvalidDataException("Local order copy mismatch / Lokalni zahtev se ne poklapa.");
            // The hash ties the state record to these exact bytes; any later edit to the order
            // file makes the saved record conflict.
            string sha = Sha(orderBytes);
            string endpoint = ConfiguredEndpoint();
            string statePath = StatePath(order.OrderId);
            OrderBridgeRecord record;
            if (File.Exists(statePath))
            {
                record = Json.Read<OrderBridgeRecord>(File.ReadAllText(statePath, Encoding.UTF8));
                // A saved record must match id, hash and trimmed email, hold a well-formed token,
                // and name either the current endpoint or none; resubmitting with a different
                // email throws.
                if (record == null || record.OrderId != order.OrderId || record.OrderSha256 != sha || record.Email != email
                    || ((record.Endpoint != endpoint && record.Endpoint != "") || !Regex.IsMatch(record.PrivateToken ?? "", @"^[A-Za-z0-9_-]{43}$")))
                    throw new InvalidDataException("Saved submission conflict / Sukob sa sačuvanom predajom.");
                // A record saved while no endpoint was configured adopts the new one and is
                // rewritten, so later calls compare against it.
                if (record.Endpoint == "" && endpoint != "")
                {
                    record.Endpoint = endpoint;
                    Files.Atomic(statePath, Json.Write(record));
                }
            }
            else
            {
                record = new OrderBridgeRecord
                {
                    OrderId = order.OrderId, Email = email, PrivateToken = NewToken(), OrderSha256 = sha,
                    Endpoint = endpoint, Persisted = false, RequestId = ""
                };
                // Saved before any network call, so a failed or timed-out post leaves the token on
                // disk and a retry sends the same token.
                Files.Atomic(statePath, Json.Write(record));
            }
            // Checked before the endpoint, so a confirmed order never reaches the network again
            // even if settings changed.
            if (record.Persisted)
                return new OrderBridgeResult { Persisted = true, RequestId = record.RequestId, Detail = "Already persisted" };
            if (endpoint.Length == 0)
                return new OrderBridgeResult { Persisted = false, Detail = "Server endpoint is not configured / Server nije podešen." };
            byte[] payload = Encoding.UTF8.GetBytes(Json.Write(new { email = email, sourceOrderBase64 = Convert.ToBase64String(orderBytes), privateToken = record.PrivateToken }));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            // With redirects off, a redirect status comes back as the response and fails the
            // status check below; both timeouts are 15 seconds.
            request.Method = "POST"; request.ContentType = "application/json"; request.AllowAutoRedirect = false;
            request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.ContentLength = payload.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.OK)
                    throw new IOException("No persisted server receipt.");
                string text;
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
                Dictionary<string, object> receipt = Json.Object(Json.Serializer().DeserializeObject(text));
                Guid requestId;
                // The receipt must say PERSISTED, echo this order's id and carry a requestId that
                // parses as a GUID.
                if (Json.Text(receipt, "receipt") != "PERSISTED" || Json.Text(receipt, "desktopOrderId") != order.OrderId || !Guid.TryParse(Json.Text(receipt, "requestId"), out requestId))
                    throw new IOException("Invalid persisted server receipt.");
                // Format "D" stores the id as 36 lowercase hyphenated characters regardless of how
                // the server wrote it.
                record.Persisted = true; record.RequestId = requestId.ToString("D");
                // Until this write succeeds the record on disk still says not persisted, so a
                // later Submit posts again with the same token.
                Files.Atomic(statePath, Json.Write(record));
                return new OrderBridgeResult { Persisted = true, RequestId = record.RequestId, Detail = "PERSISTED" };
            }
        }
    }
    /// <summary>
    /// Per-order state saved as folder/&lt;id&gt;.json; PrivateToken and OrderSha256 are fixed when
    /// the record is first created.
    /// </summary>
    public sealed class OrderBridgeRecord{public string OrderId{get;set;}public string Email{get;set;}public string PrivateToken{get;set;}public string OrderSha256{get;set;}public string Endpoint{get;set;}public bool Persisted{get;set;}public string RequestId{get;set;}}
    /// <summary>
    /// Outcome of Submit; RequestId is set only when Persisted is true.
    /// </summary>
    public sealed class OrderBridgeResult{public bool Persisted{get;set;}public string RequestId{get;set;}public string Detail{get;set;}}
}
