// Stand-in for the Shopify Admin GraphQL API, which can't be had here. It listens on 127.0.0.1,
// answers POST .../graphql.json with {"query","variables"}, refuses a wrong X-Shopify-Access-Token
// with HTTP 401, and keeps the store in memory: every answer is built from that state in the shape
// the query selects. Only the operations xmltoShopify sends are served.
// Usage: mono Shopify.exe <port> <access token> [location names...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obj = System.Collections.Generic.Dictionary<string, object>;

namespace Shopify
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
            Console.WriteLine("Shopify stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Store Start(int port, string token, params string[] locations)
        {
            var store = new Store(locations.Length > 0 ? locations : new[] { "Merkez Depo", "Mağaza" });
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    string answer;
                    if (ctx.Request.Headers["X-Shopify-Access-Token"] != token)
                    {
                        ctx.Response.StatusCode = 401;
                        answer = "{\"errors\":\"[API] Invalid API key or access token (unrecognized login or wrong password)\"}";
                    }
                    else if (ctx.Request.HttpMethod != "POST" || !ctx.Request.Url.AbsolutePath.EndsWith("/graphql.json"))
                    {
                        ctx.Response.StatusCode = 404;
                        answer = "{\"errors\":\"Not Found\"}";
                    }
                    else
                    {
                        var request = JObject.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
                        lock (store) answer = store.Execute((string)request["query"], request["variables"] as JObject);
                    }
                    byte[] data = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return store;
        }
    }

    public class Field
    {
        public string Name;
        public Obj Args = new Obj();
        public List<Field> Selection;
    }

    public class Store
    {
        public readonly List<Obj> Locations, Publications, Products = new List<Obj>(), Collections = new List<Obj>();
        int next = 1;

        public Store(string[] locations)
        {
            Locations = locations.Select(name => new Obj { ["id"] = Id("Location"), ["name"] = name, ["address"] = new Obj { ["formatted"] = new List<object> { name } } }).ToList();
            Publications = new[] { "Online Store", "Point of Sale" }.Select(name => new Obj { ["id"] = Id("Publication"), ["name"] = name }).ToList();
        }

        string Id(string type) => "gid://shopify/" + type + "/" + next++;

        IEnumerable<Obj> Variants => Products.SelectMany(p => List(p, "variants").Cast<Obj>());

        public string Execute(string query, JObject variables)
        {
            try
            {
                // Parsing starts at the first "{", so the operation keyword, its name and the
                // variable declarations are skipped and never type-checked, unlike Shopify, which
                // validates variables against their declared types. Field aliases are not
                // understood either.
                var tokens = Regex.Matches(query, @"""(?:[^""\\]|\\.)*""|\.\.\.|[-\w.]+|[^\s,]").Cast<Match>().Select(m => m.Value).ToList();
                int i = tokens.IndexOf("{");
                var vars = (Obj)Plain(variables ?? new JObject());
                var data = new Obj();
                foreach (var f in Selection(tokens, ref i, vars))
                    data[f.Name] = Project(Resolve(f.Name, f.Args), f);
                // Answers carry only data, without the extensions.cost block that Shopify adds to
                // each GraphQL response.
                return JsonConvert.SerializeObject(new { data });
            }
            catch (Exception ex)
            {
                // Any exception becomes a single error with only a message, whereas Shopify's
                // errors also carry locations, path and extensions.
                return JsonConvert.SerializeObject(new { errors = new[] { new { message = ex.Message } } });
            }
        }

        static List<Field> Selection(List<string> t, ref int i, Obj vars)
        {
            var fields = new List<Field>();
            for (i++; t[i] != "}";)
            {
                if (t[i] == "...")
                {
                    // Inline fragment "... on Type { }": its fields are read from the same object.
                    i += 3;
                    fields.AddRange(Selection(t, ref i, vars));
                    continue;
                }
                var f = new Field { Name = t[i++] };
                if (t[i] == "(")
                {
                    for (i++; t[i] != ")";)
                    {
                        string name = t[i];
                        i += 2;
                        f.Args[name] = Value(t, ref i, vars);
                    }
                    i++;
                }
                if (t[i] == "{") f.Selection = Selection(t, ref i, vars);
                fields.Add(f);
            }
            i++;
            return fields;
        }

        static object Value(List<string> t, ref int i, Obj vars)
        {
            string s = t[i++];
            if (s == "$") return vars.TryGetValue(t[i++], out object v) ? v : null;
            if (s[0] == '"') return (string)JToken.Parse(s);
            if (s == "[")
            {
                var list = new List<object>();
                while (t[i] != "]") list.Add(Value(t, ref i, vars));
                i++;
                return list;
            }
            if (s == "{")
            {
                var o = new Obj();
                while (t[i] != "}")
                {
                    string key = t[i];
                    i += 2;
                    o[key] = Value(t, ref i, vars);
                }
                i++;
                return o;
            }
            if (char.IsDigit(s[0]) || s[0] == '-') return s.Contains('.') ? double.Parse(s, CultureInfo.InvariantCulture) : (object)long.Parse(s);
            return s == "true" ? true : s == "false" ? false : s == "null" ? null : (object)s;
        }

        static object Plain(JToken t) => t is JObject o ? o.Properties().ToDictionary(p => p.Name, p => Plain(p.Value))
            : t is JArray a ? a.Select(Plain).ToList() : (t as JValue)?.Value;

        /// <summary>
        /// Builds the answer from the object in the shape the field selects; a list whose selection
        /// asks for edges or nodes is a connection, cut to its "first" argument.
        /// </summary>
        static object Project(object value, Field f)
        {
            if (f.Selection == null || value == null) return value;
            if (value is List<object> list)
            {
                if (!f.Selection.Any(s => s.Name == "edges" || s.Name == "nodes")) return list.Select(x => Project(x, f)).ToList();
                // A connection without "first" returns the whole list here, while Shopify rejects
                // a connection that gives neither first nor last. pageInfo and cursor are not
                // built, so they come back null.
                var items = list.Take(f.Args.TryGetValue("first", out object first) ? Convert.ToInt32(first) : list.Count).ToList();
                value = new Obj { ["nodes"] = items, ["edges"] = items.Select(x => (object)new Obj { ["node"] = x }).ToList() };
            }
            var answer = new Obj();
            foreach (var s in f.Selection)
                answer[s.Name] = Project(((Obj)value).TryGetValue(s.Name, out object v) ? v : null, s);
            return answer;
        }

        /// <summary>
        /// A single value where the API takes a list counts as a one-item list.
        /// </summary>
        static List<object> List(Obj o, string key)
        {
            if (!o.TryGetValue(key, out object v) || v == null) return new List<object>();
            return v as List<object> ?? new List<object> { v };
        }

        static string Text(Obj o, string key) => o.TryGetValue(key, out object v) ? v as string : null;

        /// <summary>
        /// An id not in the "gid://" form is a GraphQL error, as on the store.
        /// </summary>
        static Obj Find(IEnumerable<Obj> items, object id)
        {
            if (id is string s && !s.StartsWith("gid://")) throw new Exception("Invalid global id '" + s + "'");
            return items.FirstOrDefault(o => Equals(o["id"], id));
        }

        static Obj Error(string field, string message) => new Obj { ["field"] = new List<object> { field }, ["message"] = message };

        static Obj Failed(string payload, string field, string message) => new Obj { [payload] = null, ["userErrors"] = new List<object> { Error(field, message) } };

        static List<object> Search(IEnumerable<Obj> items, Obj args)
        {
            // Only one "key:value" term is understood, compared for case-insensitive equality with
            // the stored field, and a query without a colon returns everything. Shopify's search
            // syntax also supports several terms, prefixes and free text.
            string query = args.TryGetValue("query", out object q) ? (string)q : "";
            int colon = query.IndexOf(':');
            if (colon < 0) return items.Cast<object>().ToList();
            string key = query.Substring(0, colon), value = query.Substring(colon + 1).Trim();
            return items.Where(o => string.Equals(Text(o, key), value, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToList();
        }

        object Resolve(string name, Obj a)
        {
            switch (name)
            {
                case "locations": return Locations.Cast<object>().ToList();
                case "publications": return Publications.Cast<object>().ToList();
                case "products": return Search(Products, a);
                case "productVariants": return Search(Variants, a);
                case "collections": return Search(Collections, a);
                case "product": return Find(Products, a["id"]);
                case "productVariant": return Find(Variants, a["id"]);
                case "productCreate": return ProductCreate((Obj)a["input"]);
                case "productUpdate": return ProductUpdate((Obj)(a.ContainsKey("product") ? a["product"] : a["input"]));
                case "productVariantsBulkCreate": return VariantsBulk(a, true);
                case "productVariantsBulkUpdate": return VariantsBulk(a, false);
                case "inventorySetQuantities": return InventorySet((Obj)a["input"]);
                case "productCreateMedia": return CreateMedia(a);
                case "productPublish": return Publish((Obj)a["input"]);
                case "collectionCreate": return CollectionCreate((Obj)a["input"]);
                case "collectionAddProducts": return CollectionAddProducts(a);
                // Unknown mutation fields are reported as missing on QueryRoot too, whereas
                // Shopify names the Mutation type for them.
                default: throw new Exception("Field '" + name + "' doesn't exist on type 'QueryRoot'");
            }
        }

        object ProductCreate(Obj input)
        {
            if (string.IsNullOrWhiteSpace(Text(input, "title"))) return Failed("product", "title", "Title can't be blank");
            var product = new Obj { ["id"] = Id("Product"), ["status"] = "ACTIVE", ["options"] = new List<object>(), ["variants"] = new List<object>(), ["media"] = new List<object>(), ["publications"] = new List<object>() };
            foreach (var kv in input.Where(field => field.Key != "productOptions")) product[kv.Key] = kv.Value;
            if (string.IsNullOrEmpty(Text(product, "handle"))) product["handle"] = Text(input, "title").ToLowerInvariant().Replace(' ', '-');
            // The product gets one variant from the first value of each option, or a default one.
            var options = List(input, "productOptions").Cast<Obj>().ToList();
            if (options.Count == 0) options.Add(new Obj { ["name"] = "Title", ["values"] = new Obj { ["name"] = "Default Title" } });
            var optionValues = new List<object>();
            foreach (var option in options)
            {
                string value = Text((Obj)List(option, "values")[0], "name");
                List(product, "options").Add(new Obj { ["id"] = Id("ProductOption"), ["name"] = option["name"], ["position"] = List(product, "options").Count + 1, ["values"] = new List<object> { value } });
                optionValues.Add(new Obj { ["optionName"] = option["name"], ["name"] = value });
            }
            List(product, "variants").Add(NewVariant(product, new Obj { ["optionValues"] = optionValues }, out _));
            Products.Add(product);
            return new Obj { ["product"] = product, ["userErrors"] = new List<object>() };
        }

        object ProductUpdate(Obj input)
        {
            var product = Find(Products, input["id"]);
            if (product == null) return Failed("product", "id", "Product does not exist");
            if (input.ContainsKey("title") && string.IsNullOrWhiteSpace(Text(input, "title"))) return Failed("product", "title", "Title can't be blank");
            foreach (var kv in input) product[kv.Key] = kv.Value;
            return new Obj { ["product"] = product, ["userErrors"] = new List<object>() };
        }

        Obj NewVariant(Obj product, Obj input, out string error)
        {
            var variant = new Obj { ["id"] = Id("ProductVariant"), ["product_id"] = ((string)product["id"]).Split('/').Last(), ["price"] = "0.00", ["compareAtPrice"] = null, ["barcode"] = null, ["sku"] = null,
                ["inventoryItem"] = new Obj { ["id"] = Id("InventoryItem"), ["tracked"] = false, ["available"] = new Obj() } };
            error = Apply(product, variant, input);
            return variant;
        }

        /// <summary>
        /// Sets a variant's option values, prices, barcode and inventory item from its input.
        /// </summary>
        string Apply(Obj product, Obj variant, Obj input)
        {
            if (input.ContainsKey("optionValues"))
            {
                var selected = new List<object>();
                foreach (Obj value in List(input, "optionValues"))
                {
                    var option = List(product, "options").Cast<Obj>().FirstOrDefault(o => Equals(o["name"], Text(value, "optionName")));
                    if (option == null) return "Option '" + Text(value, "optionName") + "' does not exist";
                    selected.Add(new Obj { ["name"] = option["name"], ["value"] = Text(value, "name") });
                }
                string title = string.Join(" / ", selected.Select(s => ((Obj)s)["value"]));
                if (List(product, "variants").Cast<Obj>().Any(v => v != variant && Equals(v["title"], title))) return "The variant '" + title + "' already exists.";
                foreach (Obj s in selected)
                {
                    var values = List(List(product, "options").Cast<Obj>().First(o => Equals(o["name"], s["name"])), "values");
                    if (!values.Contains(s["value"])) values.Add(s["value"]);
                }
                variant["selectedOptions"] = selected;
                variant["title"] = title;
            }
            foreach (string key in new[] { "price", "compareAtPrice" })
                if (input.ContainsKey(key)) variant[key] = input[key] == null ? null : Convert.ToDecimal(input[key], CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);
            if (input.ContainsKey("barcode")) variant["barcode"] = input["barcode"];
            if (input.TryGetValue("inventoryItem", out object item) && item is Obj itemInput)
            {
                foreach (var kv in itemInput) ((Obj)variant["inventoryItem"])[kv.Key] = kv.Value;
                if (itemInput.ContainsKey("sku")) variant["sku"] = itemInput["sku"];
            }
            return null;
        }

        object VariantsBulk(Obj a, bool create)
        {
            var product = Find(Products, a["productId"]);
            if (product == null) return Failed("product", "productId", "Product does not exist");
            var changed = new List<object>();
            var errors = new List<object>();
            foreach (Obj input in List(a, "variants"))
            {
                string error = null;
                var variant = create ? NewVariant(product, input, out error) : List(product, "variants").Cast<Obj>().FirstOrDefault(v => Equals(v["id"], input["id"]));
                if (variant == null) error = "Product variant does not exist";
                else if (!create) error = Apply(product, variant, input);
                if (create && error == null)
                    foreach (Obj level in List(input, "inventoryQuantities"))
                    {
                        if (Find(Locations, level["locationId"]) == null) { error = "Location does not exist"; break; }
                        ((Obj)((Obj)variant["inventoryItem"])["available"])[(string)level["locationId"]] = Convert.ToInt64(level["availableQuantity"]);
                    }
                if (error != null) { errors.Add(Error("variants", error)); continue; }
                if (create) List(product, "variants").Add(variant);
                changed.Add(variant);
            }
            return new Obj { ["product"] = product, ["productVariants"] = changed, ["userErrors"] = errors };
        }

        object InventorySet(Obj input)
        {
            var changes = new List<object>();
            var errors = new List<object>();
            foreach (Obj q in List(input, "quantities"))
            {
                var item = Variants.Select(v => (Obj)v["inventoryItem"]).FirstOrDefault(x => Equals(x["id"], q["inventoryItemId"]));
                if (item == null) { errors.Add(Error("inventoryItemId", "The specified inventory item could not be found.")); continue; }
                if (Find(Locations, q["locationId"]) == null) { errors.Add(Error("locationId", "The specified location could not be found.")); continue; }
                var available = (Obj)item["available"];
                long quantity = Convert.ToInt64(q["quantity"]);
                changes.Add(new Obj { ["name"] = input["name"], ["delta"] = quantity - (available.TryGetValue((string)q["locationId"], out object old) ? (long)old : 0) });
                available[(string)q["locationId"]] = quantity;
            }
            if (errors.Count > 0) return new Obj { ["inventoryAdjustmentGroup"] = null, ["userErrors"] = errors };
            var group = new Obj { ["createdAt"] = DateTime.UtcNow.ToString("s") + "Z", ["reason"] = input["reason"], ["referenceDocumentUri"] = null, ["changes"] = changes };
            return new Obj { ["inventoryAdjustmentGroup"] = group, ["userErrors"] = errors };
        }

        object CreateMedia(Obj a)
        {
            var product = Find(Products, a["productId"]);
            if (product == null) return Failed("media", "productId", "Product does not exist");
            // New media is READY at once here. Shopify processes uploaded media asynchronously, so
            // its status starts out not yet ready.
            var media = List(a, "media").Cast<Obj>().Select(m => (object)new Obj { ["id"] = Id("MediaImage"), ["alt"] = m["alt"], ["mediaContentType"] = m["mediaContentType"], ["status"] = "READY",
                ["image"] = new Obj { ["originalSrc"] = m["originalSource"] } }).ToList();
            List(product, "media").AddRange(media);
            return new Obj { ["media"] = media, ["userErrors"] = new List<object>() };
        }

        object Publish(Obj input)
        {
            var product = Find(Products, input["id"]);
            if (product == null) return Failed("product", "id", "Product does not exist");
            foreach (Obj p in List(input, "productPublications"))
            {
                if (Find(Publications, Text(p, "publicationId")) == null) return Failed("product", "publicationId", "Publication does not exist");
                if (!List(product, "publications").Contains(p["publicationId"])) List(product, "publications").Add(p["publicationId"]);
            }
            return new Obj { ["product"] = product, ["productPublications"] = List(product, "publications").Select(id => (object)new Obj { ["isPublished"] = true }).ToList(),
                ["shop"] = new Obj { ["id"] = "gid://shopify/Shop/1" }, ["userErrors"] = new List<object>() };
        }

        object CollectionCreate(Obj input)
        {
            if (string.IsNullOrWhiteSpace(Text(input, "title"))) return Failed("collection", "title", "Title can't be blank");
            var collection = new Obj { ["id"] = Id("Collection"), ["title"] = input["title"], ["handle"] = Text(input, "title").ToLowerInvariant().Replace(' ', '-'),
                ["updatedAt"] = DateTime.UtcNow.ToString("s") + "Z", ["products"] = new List<object>() };
            Collections.Add(collection);
            return new Obj { ["collection"] = collection, ["userErrors"] = new List<object>() };
        }

        object CollectionAddProducts(Obj a)
        {
            var collection = Find(Collections, a["id"]);
            if (collection == null) return Failed("collection", "id", "Collection does not exist");
            foreach (object id in List(a, "productIds"))
            {
                if (Find(Products, id) == null) return Failed("collection", "productIds", "Product does not exist");
                if (!List(collection, "products").Contains(id)) List(collection, "products").Add(id);
            }
            return new Obj { ["collection"] = collection, ["userErrors"] = new List<object>() };
        }
    }
}
