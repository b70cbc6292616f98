/*
 * Finds one variant of a product by its color and size options, querying GraphQL for the product's
 * variants and scanning the returned nodes. durum reports whether the call completed, isKayitVar
 * whether a match was found, and deger holds the matching variant node, an empty string or an
 * exception message.
 */
#pragma warning disable CS8305 // Özellik değerlendirme aşamasındadır; yalnızca bilgilendirme amaçlıdır.
using System;
using System.Linq;
using System.Collections;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;

using GraphQL;
using GraphQL.Client.Serializer.Newtonsoft;
using GraphQL.Client.Http;
using System.Windows.Forms;
using Microsoft.SqlServer.Server;
using xmltoShopify.model;

namespace xmltoShopify
{
    public partial class dalController
    {
        public async Task<cs_metodDonen> productVariantControlWithColorSize(string _productId, string _color, string _size)
        {
            cs_metodDonen md = new cs_metodDonen();

            try
            {
                // GraphQL query to get product with its variants
                string query = @"
        query getProductVariants($query: String!) {
          productVariants(first: 100, query: $query) {
            nodes {
              id
              title
              sku
              barcode
              selectedOptions
                        {
                            name
                            value
                        }
            }
          }
        }";

                // GraphQL variables
                var variables = new
                {
                    query = "product_id:" + _productId.Split('/').Last()
                };

                // Only the part after the last slash of _productId is used, so "a/b/123" filters
                // on product_id:123, and at most 100 variants are fetched.
                var request = new GraphQLRequest
                {
                    Query = query,
                    Variables = variables
                };

                var response = await graphQLClient.SendQueryAsync<dynamic>(request);


                // Null Data or nodes makes the foreach throw, and the catch returns durum false;
                // an empty list returns md as constructed.
                dynamic variants = response.Data?.productVariants?.nodes;


                foreach (var variant in variants)
                {
                    // Seçenekleri al
                    var options = variant.selectedOptions as IEnumerable<dynamic>;

                    // Names and values compare case-insensitively, so Color=RED matches _color
                    // "red"; a null _color or _size, or missing selectedOptions, throws into the
                    // catch.
                    bool hasColor = options.Any(o => o.name.ToString().ToLower() == "color" && o.value.ToString().ToLower() == _color.ToLower());
                    bool hasSize = options.Any(o => o.name.ToString().ToLower() == "size" && o.value.ToString().ToLower() == _size.ToLower());

                    if (hasColor && hasSize)
                    {
                        md.durum = true;
                        md.deger = variant;
                        md.isKayitVar = true;
                        break;
                    }
                    else
                    {
                        // Each non-matching variant sets these again, so after the loop they mean
                        // no variant had both options.
                        md.durum = true;
                        md.deger = "";
                        md.isKayitVar = false;
                    }
                }

                return md;
            }
            catch (Exception ex)
            {
                // isKayitVar is not set on failure.
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }
    }

}
