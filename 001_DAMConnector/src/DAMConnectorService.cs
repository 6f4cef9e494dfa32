/*
 * Uploads, lists and deletes content over HTTP. Uploads are multipart POSTs to
 * "<url>.createasset.html", and listings read "<url>.infinity.json" and drop keys starting with
 * "jcr:" or "cq:". Every call goes through one HttpClient. Its Authorization and Accept headers
 * are rebuilt whenever Username or Password is assigned, so credentials must be set before
 * requests. The recursive listings pass each node to ParseAsset, which turns folder nodes into
 * nested Asset trees and reads other nodes' jcr:content/metadata into string maps. Non-success
 * status codes throw from Upload and Delete, and fetch failures propagate from GetStringAsync.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace DAMConnector
{
    public class DAMConnectorService
    {
        /// <summary>
        /// Backing fields written only through the property setters below, which keep the client's
        /// Authorization header in step with them.
        /// </summary>
        private string _username;
        private string _password;

        /// <summary>
        /// The client behind every request; SetupClient writes credentials into its
        /// DefaultRequestHeaders, so they ride on all later calls.
        /// </summary>
        private HttpClient _client { get; set; }

        /// <summary>
        /// An injected client is used as given, with its own timeout; later Username or Password
        /// assignments change that client's default headers, which affects any other code sharing
        /// the instance.
        /// </summary>
        public DAMConnectorService(HttpClient httpClient)
        {
            _client = httpClient;
        }

        public DAMConnectorService() : this(new HttpClient() { Timeout = TimeSpan.FromMinutes(120) })
        {
        }

        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
                SetupClient();
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                SetupClient();
            }
        }

        /// <summary>
        /// Runs on every Username or Password assignment, so the header is rebuilt from whatever
        /// both values are at that moment. Setting only Username yields a header encoding "name:"
        /// with an empty password. Accept keeps a single application/json entry.
        /// </summary>
        private void SetupClient()
        {
            // Example: Username "abc" and Password "xyz" encode "abc:xyz", giving the header
            // "Basic YWJjOnh5".
            var base64Credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64Credentials);
            _client.DefaultRequestHeaders.Accept.Remove(new MediaTypeWithQualityHeaderValue("application/json"));
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task Upload(string url, string file)
        {
            // Checks run in order: a null or empty url or path throws ArgumentException before the
            // file system is touched, then a missing file throws FileNotFoundException.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(file))
            {
                // throw exception
                throw new ArgumentException("URL and File should not be blank");
            }
            else if (!File.Exists(file))
            {
                //throw exception
                throw new FileNotFoundException("File to upload should exist");
            }
            // The file stays open with FileShare.Read for the whole upload, so writers elsewhere
            // are blocked until the request finishes.
            using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var reqUrl = url + ".createasset.html";
                // The 120-minute timeout is set where the service creates its own HttpClient, as
                // HttpClient only allows Timeout to change before its first request.

                using (var request = new HttpRequestMessage(new HttpMethod("POST"), reqUrl))
                {
                    // The whole file is loaded into memory and sent as one part named "file", with
                    // the name taken from the path: "C:\in\photo.jpg" is sent as "photo.jpg".
                    request.Content = new MultipartFormDataContent()
                    {
                        { new ByteArrayContent(System.IO.File.ReadAllBytes(file)), "file", Path.GetFileName(file) }
                    };
                    var response = await _client.SendAsync(request);
                    // A non-2xx status throws HttpRequestException; on success the response body
                    // is ignored.
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        public async Task<IList<string>> List(string url)
        {
            // A null or empty url returns null rather than an empty list, so callers must check
            // for null.
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            var files = new List<string>();
            // Trimming keeps the suffix on the last path segment: ".../folder/" becomes
            // ".../folder.infinity.json".
            url = url.TrimEnd('/');
            var reqURL = url + ".infinity.json";
            string dynJson = await _client.GetStringAsync(reqURL);
            var release = JsonConvert.DeserializeObject<dynamic>(dynJson);

            // Only top-level keys are read, scalar ones included: {"jcr:primaryType":...,
            // "a.png":{...}, "sub":{...}} yields ["a.png","sub"].
            foreach (JProperty property in release)
            {
                if (!property.Name.StartsWith("jcr:") && !property.Name.StartsWith("cq:"))
                {
                    files.Add(property.Name);
                }
            }
            return files;
        }

        public async Task<IDictionary<string, IDictionary<string, string>>> ListWithMetadata(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            // Maps each kept top-level node name to its custom metadata, keys and values as
            // strings.
            var files = new Dictionary<string, IDictionary<string, string>>();
            url = url.TrimEnd('/');
            var reqURL = url + ".infinity.json";
            string dynJson = await _client.GetStringAsync(reqURL);
            var release = JsonConvert.DeserializeObject<dynamic>(dynJson);

            foreach (JProperty property in release)
            {
                // ignore property without metadata
                try
                {
                    if (!property.Name.StartsWith("jcr:") && !property.Name.StartsWith("cq:"))
                    {
                        // A top-level value that is not an object cannot be indexed, so the lookup
                        // throws and the empty catch below skips that key.
                        var metadata = property.Children()["jcr:content"]["metadata"];
                        var includedProperties = false;
                        foreach (JProperty met in metadata.Children())
                        {
                            // Standard-namespace keys are dropped so only custom fields remain:
                            // {"dc:title":"A","owner":"ops"} gives {"owner":"ops"}. ParseAsset
                            // drops "photoshop" and "xmp" keys too; this list does not.
                            if (!met.Name.StartsWith("dam:") &&
                                 !met.Name.StartsWith("dc:") &&
                                 !met.Name.StartsWith("jcr:") &&
                                 !met.Name.StartsWith("cq:") &&
                                 !met.Name.StartsWith("docstate") &&
                                 !met.Name.StartsWith("tiff:")
                               )
                            {
                                includedProperties = true;
                                if (!files.ContainsKey(property.Name))
                                {
                                    files.Add(property.Name, new Dictionary<string, string>());
                                }
                                files[property.Name].Add(met.Name, met.Value.ToString());
                            }
                        }

                        // A node whose metadata held no kept key still appears, with an empty map.
                        if (!includedProperties)
                        {
                            files.Add(property.Name, new Dictionary<string, string>());
                        }
                    }
                }
                catch { }
            }
            return files;
        }

        /// <summary>
        /// Returns one Asset per kept top-level node; folders carry their contents as Children, and
        /// nodes ParseAsset cannot read are left out.
        /// </summary>
        public async Task<List<Asset>> ListRecursive(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            var assets = new List<Asset>();
            url = url.TrimEnd('/');
            var reqURL = url + ".infinity.json";
            string dynJson = await _client.GetStringAsync(reqURL);
            var release = JsonConvert.DeserializeObject<dynamic>(dynJson);

            foreach (var property in release.Children())
            {
                // Same prefix filter as List, written so a null name passes through; ParseAsset
                // repeats the check.
                if (!(property.Name != null && (property.Name.StartsWith("jcr:") || property.Name.StartsWith("cq:"))))
                {
                    var asset = this.ParseAsset(property);
                    if (asset != null)
                    {
                        assets.Add(asset);
                    }
                }
            }
            return assets;
        }

        /// <summary>
        /// Same fetch and traversal as ListRecursive; in both, ParseAsset fills Metadata for
        /// non-folder nodes.
        /// </summary>
        public async Task<List<Asset>> ListRecursiveWithMetadata(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            var assets = new List<Asset>();
            url = url.TrimEnd('/');
            var reqURL = url + ".infinity.json";
            string dynJson = await _client.GetStringAsync(reqURL);
            var release = JsonConvert.DeserializeObject<dynamic>(dynJson);

            foreach (var property in release.Children())
            {
                if (!(property.Name != null && (property.Name.StartsWith("jcr:") || property.Name.StartsWith("cq:"))))
                {
                    var asset = this.ParseAsset(property);
                    if (asset != null)
                    {
                        assets.Add(asset);
                    }
                }
            }
            return assets;
        }

        /// <summary>
        /// Builds an Asset from one JProperty, the name plus its node object, recursing through
        /// folders; the outer catch turns any failure into null, which drops the node from its
        /// caller's list.
        /// </summary>
        Asset ParseAsset(dynamic property)
        {
            try
            {
                var asset = new Asset();
                // A scalar value cannot be indexed, and a node without jcr:primaryType yields
                // null, whose .Value fails at runtime; both cases end in the catch and return
                // null.
                var primaryType = property.Value["jcr:primaryType"].Value;
                // The match is case-sensitive: "abc:OrderedFolder" counts as a folder, "nt:folder"
                // does not.
                var folder = primaryType != null && primaryType.EndsWith("Folder");
                if (property.Name != null && (property.Name.StartsWith("jcr:") || property.Name.StartsWith("cq:")))
                {
                    return null;
                }
                asset.Name = property.Name;

                if (folder)
                {
                    // Children() yields the node object, whose children are its keys; each kept
                    // key is parsed recursively, so scalar fields fall out as null.
                    foreach (var child in property.Children())
                    {
                        foreach (var p in child.Children())
                        {
                            if (!(p.Name != null && (p.Name.StartsWith("jcr:") || p.Name.StartsWith("cq:"))))
                            {
                                var childAsset = this.ParseAsset(p);
                                if (childAsset != null)
                                {
                                    // Parent records only the direct parent's name, not a full
                                    // path.
                                    childAsset.Parent = asset.Name;
                                    asset.Children.Add(childAsset);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Iterating the JProperty yields its single object value, whose Parent is the
                    // property itself, so name equals property.Name.
                    foreach (JObject item in property)
                    {
                        try
                        {
                            string name = ((JProperty)item.Parent).Name;
                            if (!name.StartsWith("jcr:") && !name.StartsWith("cq:"))
                            {
                                // A missing jcr:content or metadata throws into the inner catch,
                                // so the asset is still returned with no metadata added rather
                                // than dropped.
                                foreach (JProperty met in item["jcr:content"]["metadata"].Children())
                                {
                                    // "docstate", "photoshop" and "xmp" are matched without a
                                    // colon, so any key merely starting with those letters, like
                                    // "xmpRights", is dropped as well.
                                    if (!met.Name.StartsWith("dam:") &&
                                         !met.Name.StartsWith("dc:") &&
                                         !met.Name.StartsWith("jcr:") &&
                                         !met.Name.StartsWith("cq:") &&
                                         !met.Name.StartsWith("docstate") &&
                                         !met.Name.StartsWith("photoshop") &&
                                         !met.Name.StartsWith("xmp") &&
                                         !met.Name.StartsWith("tiff:")
                                       )
                                    {
                                        asset.Metadata[met.Name] = met.Value.ToString();
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
                return asset;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends DELETE to the url exactly as given, with no suffix or null check; a non-2xx status
        /// throws HttpRequestException.
        /// </summary>
        public async Task Delete(string url)
        {
            var response = await _client.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
        }
    }
}
