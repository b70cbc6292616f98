/*
 * Stores product variant rows in a SQL Server table and calls the Shopify Admin GraphQL API to
 * publish products and manage collections. The SQL method upserts one row per product, colour and
 * size, where the colour is fixed to a standard value. The GraphQL methods share the class's
 * graphQLClient and report through cs_metodDonen, with durum as the success flag and deger holding
 * either error text or the raw response data. productPublishOnChannels makes two round trips: it
 * reads publication ids first, then sends them with the publish mutation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using xmltoShopify.model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using GraphQL;
using System.Net.Http;
using GraphQL.Client.Http;
using Newtonsoft.Json.Converters;

namespace xmltoShopify
{
    public partial class dalController
    {
        /// <summary>
        /// A public, mutable static value, so assigning it changes it for every dalController
        /// instance.
        /// </summary>
        public static string variantType = "Beden";
        /// <summary>
        /// Upserts one variant row. The database work runs synchronously, and Task.FromResult only
        /// wraps the result. Any exception, such as a failed connection or SQL error, returns durum
        /// false with the exception message in deger instead of throwing.
        /// </summary>
        public async Task<cs_metodDonen> dalledor_shopify_urun_kaydetGuncelle(cs_dalledor_shopify_urun _csztkctShopifyUrun)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                using (SqlConnection con = new SqlConnection(Properties.Settings.Default.baglanti))
                {
                    con.Open();
                    // Inserts when no row matches the urunId, renkKodu and bedenKodu key,
                    // otherwise updates it. The insert uses positional values, so its order must
                    // match the table's column order. getdate() fills both date columns on insert,
                    // but an update refreshes only guncellemeTarihi and leaves renkAciklama
                    // unchanged.
                    SqlCommand cmd = new SqlCommand(@"
if not exists(select * from dalledor_shopify_urun where urunId=@urunId and renkKodu=@renkKodu and bedenKodu=@bedenKodu)
	insert into dalledor_shopify_urun values
	           (@urunId
               ,@marka
	           ,@urunKodu
	           ,@urunAciklama
	           ,@renkKodu
	           ,@renkAciklama
	           ,@bedenKodu
	           ,@urunDetayAciklama
	           ,@varyantId
	           ,@barkod
	           ,@satisFiyati
	           ,@indirimliSatisFiyati
	           ,@kdvOrani
	           ,@paraBirimi
	           ,@desi
	           ,@envanter
	           ,@shopifyUrunId
	           ,@shopifyVaryantId
	           ,getdate()
	           ,getdate())
else
	Update dalledor_shopify_urun
   set urunKodu= @urunKodu 
      ,marka= @marka
      ,urunAciklama= @urunAciklama 
      ,urunDetayAciklama= @urunDetayAciklama 
      ,varyantId= @varyantId 
      ,barkod= @barkod 
      ,satisFiyati= @satisFiyati 
      ,indirimliSatisFiyati= @indirimliSatisFiyati 
      ,kdvOrani= @kdvOrani 
      ,paraBirimi= @paraBirimi 
      ,desi= @desi 
      ,envanter= @envanter 
      ,shopifyUrunId=@shopifyUrunId
	  ,shopifyVaryantId=@shopifyVaryantId
      ,guncellemeTarihi= getdate()
 where urunId=@urunId and renkKodu=@renkKodu and bedenKodu=@bedenKodu", con);
                    cmd.Parameters.AddWithValue("@urunId", _csztkctShopifyUrun.urunId);
                    cmd.Parameters.AddWithValue("@marka", _csztkctShopifyUrun.marka);
                    cmd.Parameters.AddWithValue("@urunKodu", _csztkctShopifyUrun.urunKodu);
                    cmd.Parameters.AddWithValue("@urunAciklama", _csztkctShopifyUrun.urunAciklama);
                    // Colour code and description are constants, not taken from the input object,
                    // so the key is in effect urunId plus bedenKodu.
                    cmd.Parameters.AddWithValue("@renkKodu", "Std");
                    cmd.Parameters.AddWithValue("@renkAciklama", "Standart");
                    cmd.Parameters.AddWithValue("@bedenKodu", _csztkctShopifyUrun.bedenKodu);
                    cmd.Parameters.AddWithValue("@urunDetayAciklama", _csztkctShopifyUrun.urunDetayAciklama);
                    cmd.Parameters.AddWithValue("@varyantId", _csztkctShopifyUrun.varyantId);
                    cmd.Parameters.AddWithValue("@barkod", _csztkctShopifyUrun.barkod);
                    cmd.Parameters.AddWithValue("@satisFiyati", _csztkctShopifyUrun.satisFiyati);
                    cmd.Parameters.AddWithValue("@indirimliSatisFiyati", _csztkctShopifyUrun.indirimliSatisFiyati);
                    cmd.Parameters.AddWithValue("@kdvOrani", _csztkctShopifyUrun.kdvOrani);
                    cmd.Parameters.AddWithValue("@paraBirimi", _csztkctShopifyUrun.paraBirimi);
                    cmd.Parameters.AddWithValue("@desi", _csztkctShopifyUrun.desi);
                    cmd.Parameters.AddWithValue("@envanter", _csztkctShopifyUrun.envanter);
                    // Null Shopify ids become empty strings, so a row not yet sent to Shopify
                    // still binds a value for these parameters.
                    cmd.Parameters.AddWithValue("@shopifyUrunId", _csztkctShopifyUrun.shopifyUrunId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@shopifyVaryantId", _csztkctShopifyUrun.shopifyVaryantId ?? string.Empty);
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
                md.durum = true;
                return await Task.FromResult(md);
            }
            catch (Exception ex)
            {
                md.durum = false;
                md.deger = ex.Message;
                return await Task.FromResult(md);
            }
        }
        /// <summary>
        /// Builds a URL-style handle. It lowercases the text, maps Turkish letters to ASCII, turns
        /// separators into hyphens and '.' into '_', drops parentheses and apostrophes, collapses
        /// hyphen runs and trims trailing hyphens. For example, "Kadın Çanta (Deri) 2.0" becomes
        /// "kadin-canta-deri-2_0". A null argument throws.
        /// </summary>
        public string convertHandle(string _gelenText)
        {
            return _gelenText.ToLower().Replace('ı', 'i').Replace('ş', 's').Replace('ç', 'c').Replace('ö', 'o').Replace('ü', 'u').Replace('ğ', 'g').Replace(" ", "-").Replace("/", "-").Replace("(", "").Replace(")", "").Replace('&', '-').Replace('.', '_').Replace(',', '-').Replace('+', '-').Replace('*', '-').Replace("'", "").Replace("---", "-").Replace("--", "-").Replace("--", "-").TrimEnd('-');
        }
        /// <summary>
        /// Publishes a product on up to the first five publications the store returns, so any
        /// publication beyond five is left out.
        /// </summary>
        public async Task<cs_metodDonen> productPublishOnChannels(string _productId)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                GraphQLRequest request = new GraphQLRequest(@"
query{

  publications(first:5) {
    edges {
        node {
          id
        }
      }
  }
}  

");
                GraphQLResponse<dynamic> responsePublication = await graphQLClient.SendQueryAsync<dynamic>(request);
                // On query errors the joined messages go to deger and durum is not set by this
                // method before it returns.
                if (responsePublication.Errors != null && responsePublication.Errors.Length != 0)
                {
                    string hata = "";
                    foreach (GraphQLError error in responsePublication.Errors)
                        hata += error.Message + "\n";
                    md.deger = hata;
                    return md;
                }
                // If Data or edges is missing, this is null and the Select below throws, which the
                // catch turns into durum false.
                IEnumerable<dynamic> listpublications = responsePublication.Data?.publications?.edges as IEnumerable<dynamic>;
                // Each edge becomes an object with a publicationId property, the field the publish
                // input expects for each publication.
                dynamic productPublications = listpublications.Select(x => new { publicationId = x.node.id }).ToArray();

                request = new GraphQLRequest(@"
mutation productPublish($input: ProductPublishInput!) {
  productPublish(input: $input) {
    product {
      id
    }
    productPublications {
      isPublished
    }
    shop {
      id
    }
    userErrors {
      field
      message
    }
  }
}
");
                // ExpandoObjects build the variables as { input: { id, productPublications } } to
                // match the $input argument of the mutation.
                dynamic input = new ExpandoObject();
                dynamic variables = new ExpandoObject();
                input.id = _productId;
                input.productPublications = productPublications;
                variables.input = input;
                request.Variables = variables;
                GraphQLResponse<dynamic> response = await graphQLClient.SendMutationAsync<dynamic>(request);

                // GraphQL errors are returned as durum false with their text. Mutation userErrors
                // arrive inside Data, so a caller must check deger for them.
                if (response.Errors != null)
                {
                    string hata = "";
                    foreach (GraphQLError error in response.Errors)
                        hata += error.Message + "\n";
                    md.deger = hata;
                    return md;
                }
                else md.deger = response.Data?.productPublish;
                md.durum = true;
                return md;
            }
            catch (Exception ex)
            {
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }
        /// <summary>
        /// Creates a collection with only a title. durum is true whenever the call returns, even if
        /// the response carries GraphQL errors or userErrors, so the caller must inspect the
        /// response stored in deger.
        /// </summary>
        public async Task<cs_metodDonen> collectionCreate(string _collection)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                string query = @"
mutation CollectionCreate($input: CollectionInput!) {
  collectionCreate(input: $input) {
    collection {
                  id
                  title
                  handle
                }
    userErrors {
                 field
                 message
               }
  }
}
";
                var variables = new
                {
                    input = new
                    {
                        title = _collection
                    }
                };
                // Object-initializer form of the request, with the anonymous variables object
                // serialized as { input: { title } }.
                GraphQLRequest request = new GraphQLRequest
                {
                    Query = query,
                    Variables = variables
                };
                GraphQLResponse<dynamic> response = await graphQLClient.SendMutationAsync<dynamic>(request);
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
        /// <summary>
        /// Adds one product to an existing collection. Unlike the other methods, an exception here
        /// is rethrown to the caller rather than placed in deger.
        /// </summary>
        public async Task<cs_metodDonen> collectionAddProduct(string _productId, string _collectionId)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                string query = @"
mutation collectionAddProducts($id: ID!, $productIds: [ID!]!) {
  collectionAddProducts(id: $id, productIds: $productIds) {
    collection {
      id
      title
    }
    userErrors {
      field
      message
    }
  }
}
";
                var variables = new
                {
                    id = _collectionId,
                    productIds = new List<string> { _productId }
                };
                GraphQLRequest request = new GraphQLRequest
                {
                    Query = query,
                    Variables = variables
                };
                GraphQLResponse<dynamic> response = await graphQLClient.SendMutationAsync<dynamic>(request);
                md.durum = true;
                md.deger = response;
                return md;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Looks up a collection through Shopify's search syntax, using "title:" plus the given
        /// title, and asks for at most one match.
        /// </summary>
        public async Task<cs_metodDonen> collectionExistsAsync(string _collectionTitle)
        {
            cs_metodDonen md = new cs_metodDonen();
            try
            {
                GraphQLRequest request = new GraphQLRequest(@"
query($searchQuery: String!) {
  collections(first: 1, query: $searchQuery) {
    edges {
      node {
        id
        title
        handle
        updatedAt
      }
    }
  }
}

");
                request.Variables = new { searchQuery = "title:" + _collectionTitle + " " };
                GraphQLResponse<dynamic> response = await graphQLClient.SendQueryAsync<dynamic>(request);
                // isKayitVar is false only when the edges list is present and empty; any other
                // outcome is reported as an existing record.
                if (response.Data?.collections?.edges.Count == 0)
                {
                    md.durum = true;
                    md.isKayitVar = false;
                    // Both branches return the whole response, so a caller that finds a record
                    // reads its id from the first edge's node.
                    md.deger = response;
                }
                else
                {
                    md.durum = true;
                    md.isKayitVar = true;
                    md.deger = response;
                }
                return md;
            }
            catch (Exception ex)
            {
                // A failed request returns durum false with the exception message, and isKayitVar
                // is not set here.
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }
    }
}
