/*
 * Moves product data between XML feeds, a SQL Server settings table and the Shopify Admin GraphQL
 * API. Every method reports through a cs_metodDonen whose durum flags success and whose deger
 * carries either the result or an exception message. parametreGetirDb reads the settings and
 * builds the shared static GraphQL client, so it must succeed before getLocationsAsync or
 * productCreate is called. The two XML methods download a feed and deserialize it into the model
 * types without needing the settings. parametreKaydetDb writes the settings back, updating the
 * existing rows or inserting one when the table is empty.
 */
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;
using xmltoShopify.model;
using static xmltoShopify.model.cs_productImage;

namespace xmltoShopify
{
    public partial class dalController
    {
        /// <summary>
        /// Static, so all dalController instances see the same settings; it is replaced only when
        /// parametreGetirDb finds a row.
        /// </summary>
        public static cs_parametre csParametre;
        /// <summary>
        /// Per-instance copy of the API address that parametreGetirDb builds; the client is created
        /// from it at the same time.
        /// </summary>
        public string endpoint;
        /// <summary>
        /// Static and shared by all instances; it is null until parametreGetirDb succeeds, and the
        /// GraphQL methods then fail with an exception that their catch blocks turn into a durum of
        /// false.
        /// </summary>
        public static GraphQLHttpClient graphQLClient;

        /// <summary>
        /// On success deger holds a cs_product.xmlRoot; on a failed download or a document that
        /// does not match the model, deger holds the exception message instead.
        /// </summary>
        public async Task<cs_metodDonen> urunleriGetirXmlAdresinden(string _xmlPath)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                // A new HttpClient is created and disposed on each call; GetStringAsync throws on
                // a non-success status, which lands in the catch below.
                using (HttpClient http = new HttpClient())
                {
                    string xmlContent = await http.GetStringAsync(_xmlPath);
                    var serializer = new XmlSerializer(typeof(cs_product.xmlRoot));
                    using (var reader = new System.IO.StringReader(xmlContent))
                    {
                        var deger = (cs_product.xmlRoot)serializer.Deserialize(reader);
                        md.deger = deger;
                        md.durum = true;
                        return md;
                    }
                }
            }
            catch (Exception ex)
            {
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }

        /// <summary>
        /// Works like urunleriGetirXmlAdresinden, but deserializes into cs_productImage.Resimler,
        /// so the two feeds can be loaded independently.
        /// </summary>
        public async Task<cs_metodDonen> urunGorselleriGetirXmlAdresinden(string _xmlPath)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    string xmlContent = await http.GetStringAsync(_xmlPath);
                    var serializer = new XmlSerializer(typeof(cs_productImage.Resimler));
                    using (var reader = new System.IO.StringReader(xmlContent))
                    {
                        var deger = (cs_productImage.Resimler)serializer.Deserialize(reader);
                        md.deger = deger;
                        md.durum = true;
                        return md;
                    }
                }
            }
            catch (Exception ex)
            {
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }
        public async Task<cs_metodDonen> getLocationsAsync()
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                // Asks for at most the first 10 locations with no paging, so a store with more
                // locations returns only part of them; the address is requested but not copied
                // into cs_location.
                var request = new GraphQLRequest
                {
                    Query = @"
query {
  locations(first: 10) {
    edges {
      node {
        id
        name
        address {
          formatted
        }
      }
    }
  }
}"
                };

                var response = await graphQLClient.SendQueryAsync<dynamic>(request);
                // GraphQL errors are reported here without throwing, so they are folded into deger
                // rather than reaching the catch.
                if (response.Errors != null)
                {
                    string _errMessage = "";
                    foreach (var err in response.Errors)
                    {
                        // Messages are joined with no separator, so errors "A" and "B" come back
                        // as "AB".
                        _errMessage = _errMessage + err.Message;
                       
                    }
                    md.durum = false;
                    md.deger = _errMessage;
                    return md;
                }
                List<cs_location> listLocations = new List<cs_location>();
                // Data is read dynamically, so a response without locations.edges throws at
                // runtime and is reported through the catch.
                foreach (var edge in response.Data.locations.edges)
                {
                    cs_location location = new cs_location();
                    location.locationId = edge.node.id;
                    location.name = edge.node.name;
                    listLocations.Add(location);
                }
                md.durum = true;
                md.deger = listLocations;
                return md;
            }
            catch (Exception ex)
            {
                md.deger = ex.Message;
                md.durum = false;
                return md;
            }
        }

        public cs_metodDonen parametreKaydetDb(cs_parametre _csParametre)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                // Parameters are added once and reused by the insert below, so both statements
                // write the same six values.
                using (SqlConnection baglanti = new SqlConnection(Properties.Settings.Default.baglanti))
                {
                    // The update has no WHERE clause, so every row in the table is overwritten;
                    // if the table is empty, the row is inserted instead.
                    SqlCommand cmd = new SqlCommand(@"
update dalledor_shopify_parametre set 
shopifyStoreDomain=@shopifyStoreDomain,
shopifyAccessToken=@shopifyAccessToken,
graphQlVersion=@graphQlVersion,
productXmlLink=@productXmlLink,
productImageXmlLink=@productImageXmlLink,
productLocationId=@productLocationId
", baglanti);
                    cmd.Parameters.AddWithValue("@shopifyStoreDomain", _csParametre.shopifyStoreDomain);
                    cmd.Parameters.AddWithValue("@shopifyAccessToken", _csParametre.shopifyAccessToken);
                    cmd.Parameters.AddWithValue("@graphQlVersion", _csParametre.graphQlVersion);
                    cmd.Parameters.AddWithValue("@productXmlLink", _csParametre.productXmlLink);
                    cmd.Parameters.AddWithValue("@productImageXmlLink", _csParametre.productImageXmlLink);
                    cmd.Parameters.AddWithValue("@productLocationId", _csParametre.productLocationId);
                    baglanti.Open();
                    // ExecuteNonQuery returns the affected row count; zero means the table had no
                    // row to update.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        cmd.CommandText = "insert into dalledor_shopify_parametre (shopifyStoreDomain, shopifyAccessToken, graphQlVersion, productXmlLink, productImageXmlLink, productLocationId) values (@shopifyStoreDomain, @shopifyAccessToken, @graphQlVersion, @productXmlLink, @productImageXmlLink, @productLocationId)";
                        cmd.ExecuteNonQuery();
                    }
                    // Closing here is redundant with the using block's dispose, but harmless.
                    baglanti.Close();
                    md.durum = true;
                    md.deger = "Parametreler kaydedildi.";
                    return md;
                }

            }
            catch (Exception ex)
            {
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }

        /// <summary>
        /// Besides returning the settings, this call (re)builds the shared graphQLClient, so it
        /// acts as the initialiser for the GraphQL methods.
        /// </summary>
        public cs_metodDonen parametreGetirDb()
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                using (SqlConnection baglanti = new SqlConnection(Properties.Settings.Default.baglanti))
                {
                    SqlCommand cmd = new SqlCommand("select * from dalledor_shopify_parametre", baglanti);
                    baglanti.Open();
                    SqlDataReader reader = cmd.ExecuteReader();
                    // Only the first row is read; if the table is empty, csParametre and
                    // graphQLClient keep whatever they held before.
                    if (reader.Read())
                    {

                        csParametre = new cs_parametre();
                        // ToString on a database NULL gives an empty string, so missing columns
                        // become empty values rather than nulls.
                        csParametre.shopifyStoreDomain= reader["shopifyStoreDomain"].ToString();
                        csParametre.shopifyAccessToken = reader["shopifyAccessToken"].ToString();
                        csParametre.graphQlVersion = reader["graphQlVersion"].ToString();
                        csParametre.productXmlLink = reader["productXmlLink"].ToString();
                        csParametre.productImageXmlLink = reader["productImageXmlLink"].ToString();
                        csParametre.productLocationId = reader["productLocationId"].ToString();
                        // The store domain becomes a myshopify.com subdomain, and graphQlVersion
                        // picks the Admin API version segment of the path ending in graphql.json.
                        endpoint = "https://" + csParametre.shopifyStoreDomain + ".myshopify.com/admin/api/" + csParametre.graphQlVersion + "/graphql.json";
                        graphQLClient = new GraphQLHttpClient(endpoint, new NewtonsoftJsonSerializer());
                        // The access token goes on the client's default headers, so every later
                        // query and mutation carries it.
                        graphQLClient.HttpClient.DefaultRequestHeaders.Add("X-Shopify-Access-Token", csParametre.shopifyAccessToken);
                        md.durum = true;
                        md.deger = csParametre;
                        baglanti.Close();
                        return md;
                    }
                    md.durum = false;
                    md.deger = "Parametreler bulunamadı!";
                    baglanti.Close();
                    return md;
                }

            }
            catch (Exception ex)
            {
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }


        /// <summary>
        /// Builds a ProductInput from the arguments, sends the productCreate mutation, and asks
        /// back for the product id, title, handle and first variant id.
        /// </summary>
        public async Task<cs_metodDonen> productCreate(string _title, string _descriptionHtml, string _handle, string _marka, string _productType, string _color, string _size, string _barcode)
        {
            cs_metodDonen md = new cs_metodDonen(); 
            try
            {
                var mutation = @"
            mutation ProductCreate($input: ProductInput!) {
               productCreate(input: $input) {
                product {
                  id
                  title
                  handle
                  variants(first :1){
                         nodes{
                               id
                              }
                        }
                }
                userErrors {
                  field
                  message
                }
              }
            }
        ";

                // ExpandoObject lets the input be shaped freely; Newtonsoft serializes its members
                // as JSON fields named like the properties.
                dynamic input = new ExpandoObject();
                input.title = _title;
                input.descriptionHtml = _descriptionHtml;
                input.handle = _handle;
                input.vendor = _marka;
                input.productType = _productType;
                // Tags are the brand and product type, so a product with brand "X" and type "Y"
                // gets tags ["X", "Y"].
                input.tags = new List<string> { _marka, _productType };


                // Seçeneklerle Varyantlar Oluşturma
                List<object> productOptions = new List<object>();

                // variantType decides which options are sent: "RenkBeden" gives Color then Size,
                // "Beden" gives only Size, and any other value leaves productOptions empty.
                if (variantType == "RenkBeden")
                {
                    productOptions.Add(new
                    {
                        name = "Color",
                        position = 1,
                        values = new { name = _color }
                    });

                    productOptions.Add(new
                    {
                        name = "Size",
                        position = 2,
                        values = new { name = _size }
                    });
                }
                else if (variantType == "Beden")
                {
                    productOptions.Add(new
                    {
                        name = "Size",
                        position = 1,
                        values = new { name = _size }
                    });
                }

                

                // An empty list is still assigned, so the mutation always carries a productOptions
                // field.
                input.productOptions = productOptions;

                dynamic variables = new ExpandoObject();
                variables.input = input;

                var request = new GraphQLRequest
                {
                    Query = mutation,
                    Variables = variables
                };

                // The whole response is passed back; userErrors and GraphQL errors are inside it,
                // not in the exception path.
                var response = await graphQLClient.SendMutationAsync<dynamic>(request);

                // durum is true whenever the request returns, so callers must check the response's
                // userErrors to know whether the product was created.
                md.durum = true;
                md.deger = response;
                return md;

            }
            catch (Exception ex)
            {
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }
    }
}
