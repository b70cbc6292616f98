/*
 * Builds and sends Shopify GraphQL Admin mutations that create or update one product variant from
 * a single product record. Both methods put the mutation variables on ExpandoObjects and choose
 * option values from the shared variantType field. They apply the same price rule, send the
 * request through the shared graphQLClient, and wrap the outcome in a cs_metodDonen. durum is true
 * with the raw response in deger when the send completes, and false with the exception message
 * otherwise. Create needs shopifyUrunId of an existing product, and update also needs that
 * product's variant id.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GraphQL;
using GraphQL.Client.Http;
using System.Net.Http;


namespace xmltoShopify
{
    public partial class dalController
    {
        #region variant
        /// <summary>
        /// Sends a one-element variants list to productVariantsBulkCreate. durum is true whenever
        /// the call returns, even if the response carries userErrors, so the caller must inspect
        /// deger to see whether Shopify accepted the variant.
        /// </summary>
        public async Task<model.cs_metodDonen> variantCreateAsync(model.cs_dalledor_shopify_urun _csDalledorShopifyUrun)
        {
            model.cs_metodDonen md = new model.cs_metodDonen();
            try
            {
                string query = @"
mutation productVariantsBulkCreate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
  productVariantsBulkCreate(productId: $productId, variants: $variants) {
    userErrors {
      field
      message
    }
    product {
      id
      title
      options {
        id
        name
        values
        position
      }
    }
    productVariants {
      id
      title
      selectedOptions {
        name
        value
      }
    }
  }
}
";
                dynamic variables = new ExpandoObject();
                // The property names set on these ExpandoObjects must match the mutation's
                // $productId and $variants names and the ProductVariantsBulkInput fields, since
                // they are what gets sent as the request variables.
                variables.productId = _csDalledorShopifyUrun.shopifyUrunId;
                dynamic variant = new ExpandoObject();
                // options dizisi
                var optionValues = new List<object>();
                // "RenkBeden" sends Color then Size, and "Beden" sends only Size. Any other
                // variantType leaves optionValues empty.
                if (variantType == "RenkBeden")
                {
                    optionValues.Add(new { optionName = "Color", name = _csDalledorShopifyUrun.renkAciklama });
                    optionValues.Add(new { optionName = "Size", name = _csDalledorShopifyUrun.bedenKodu });
                }

                if (variantType == "Beden")
                {
                    optionValues.Add(new { optionName = "Size", name = _csDalledorShopifyUrun.bedenKodu });
                }

                variant.optionValues = optionValues;
                // A discounted price wins only when it is above zero. For example,
                // indirimliSatisFiyati 80 and satisFiyati 100 give price 80 and compareAtPrice
                // 100, while a discount of 0 gives 100 for both.
                variant.price = _csDalledorShopifyUrun.indirimliSatisFiyati > 0 ? _csDalledorShopifyUrun.indirimliSatisFiyati : _csDalledorShopifyUrun.satisFiyati;
                variant.compareAtPrice = _csDalledorShopifyUrun.satisFiyati;
                variant.barcode = _csDalledorShopifyUrun.barkod;

                // inventoryQuantities
                variant.inventoryQuantities = new { availableQuantity = (int)_csDalledorShopifyUrun.envanter, locationId = csParametre.productLocationId };

                // inventoryItem
                variant.inventoryItem = new
                {
                    sku = _csDalledorShopifyUrun.varyantId,
                };



                // Even a single variant must go in a list, because the mutation takes an array of
                // ProductVariantsBulkInput.
                List<object> variants = new List<object>();
                variants.Add(variant);
                variables.variants = variants;
                var request = new GraphQLRequest
                {
                    Query = query,
                    Variables = variables
                };

                var response = await graphQLClient.SendMutationAsync<dynamic>(request);
                md.durum = true;
                md.deger = response;
                return md;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed HTTP send or a missing member on the record,
                // returns only the message text, with no response data.
                md.durum = false;
                md.deger = ex.Message;
                return md;
            }
        }
        /// <summary>
        /// Mirrors variantUpdateAsync's create counterpart but targets an existing variant by id.
        /// It sends no inventory quantities and marks the inventory item as tracked.
        /// </summary>
        public async Task<model.cs_metodDonen> variantUpdateAsync(model.cs_dalledor_shopify_urun _csDalledorShopifyUrun)
        {
            model.cs_metodDonen md = new model.cs_metodDonen();
            try
            {
                string query = @"
mutation productVariantsBulkUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
  productVariantsBulkUpdate(productId: $productId, variants: $variants) {
    product {
      id
    }
    productVariants {
      id
      metafields(first: 2) {
        edges {
          node {
            namespace
            key
            value
          }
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
                //variables verisi
                dynamic variables = new ExpandoObject();

                variables.productId = _csDalledorShopifyUrun.shopifyUrunId;

                dynamic variant = new ExpandoObject();

                // options dizisi
                var optionValues = new List<object>();
                // Gives the same option choice as create, since the two strings cannot both match.
                if (variantType == "RenkBeden")
                {
                    optionValues.Add(new { optionName = "Color", name = _csDalledorShopifyUrun.renkAciklama });
                    optionValues.Add(new { optionName = "Size", name = _csDalledorShopifyUrun.bedenKodu });
                }
                else if (variantType == "Beden")
                {
                    optionValues.Add(new { optionName = "Size", name = _csDalledorShopifyUrun.bedenKodu });
                }

                // shopifyVaryantId must be the Shopify id of a variant under shopifyUrunId for the
                // update to find it.
                variant.id = _csDalledorShopifyUrun.shopifyVaryantId;
                variant.optionValues = optionValues;
                variant.price = _csDalledorShopifyUrun.indirimliSatisFiyati > 0 ? _csDalledorShopifyUrun.indirimliSatisFiyati : _csDalledorShopifyUrun.satisFiyati;
                variant.compareAtPrice = _csDalledorShopifyUrun.satisFiyati;
                variant.barcode = _csDalledorShopifyUrun.barkod;
                // inventoryItem
                variant.inventoryItem = new
                {
                    sku = _csDalledorShopifyUrun.varyantId,
                    tracked = true
                };

                List<object> variants = new List<object>();
                variants.Add(variant);
                variables.variants = variants;

                var request = new GraphQLRequest
                {
                    Query = query,
                    Variables = variables
                };

                var response = await graphQLClient.SendMutationAsync<dynamic>(request);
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
        #endregion



    }
}
