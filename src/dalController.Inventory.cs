/*
 * Sets a product variant's "available" inventory quantity at one configured store location through
 * the Shopify Admin GraphQL API. variantQuantitiesUpdateAsync first resolves the variant's
 * inventory item ID with GetInventoryItemIdAsync, then sends an inventorySetQuantities mutation on
 * the shared graphQLClient. It folds any errors into a cs_metodDonen result instead of throwing.
 */
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System;
using System.CodeDom;
using System.Diagnostics.Eventing.Reader;
using System.Dynamic;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Policy;
using System.Threading.Tasks;


namespace xmltoShopify
{
    public partial class dalController
    {

        /// <summary>
        /// Returns durum true with a null deger on success; otherwise durum is false and deger
        /// holds the error text. The quantity is set to _miktar outright, not adjusted by it.
        /// </summary>
        public  async  Task<model.cs_metodDonen> variantQuantitiesUpdateAsync(string _varyantId, int _miktar)
        {
            model.cs_metodDonen md = new model.cs_metodDonen();
            try
            {
                // If the variant or its inventory item is not found, this is null and still goes
                // into the mutation unchanged.
                var inventoryItemId = await GetInventoryItemIdAsync(_varyantId);
                var locationId = csParametre.productLocationId;
                var request = new GraphQLRequest
                {
                    Query = @"
mutation InventorySet($input: InventorySetQuantitiesInput!) {
  inventorySetQuantities(input: $input) {
    inventoryAdjustmentGroup {
      createdAt
      reason
      referenceDocumentUri
      changes {
        name
        delta
      }
    }
    userErrors {
      field
      message
    }
  }
}
"
                };
                // ExpandoObject builds the nested input shape at run time, so property names must
                // match the mutation's input fields exactly.
                dynamic quantities = new ExpandoObject();
                quantities.inventoryItemId = inventoryItemId;
                quantities.locationId = locationId;
                quantities.quantity = _miktar;
                // Has no effect here, because ignoreCompareQuantity is set to true below.
                quantities.compareQuantity = 0;

                dynamic input = new ExpandoObject();
                //https://shopify.dev/docs/api/admin-graphql/2025-04/mutations/inventorysetquantities
                input.ignoreCompareQuantity = true; //ihmal et. Because the request checks if the on_hand quantity in the intended state is the same as the on_hand quantity in the current state, 
                input.name = "available";
                input.reason = "correction";
                input.quantities = quantities;

                dynamic variables = new ExpandoObject();
                variables.input = input;

                request.Variables = variables;


                var response = await graphQLClient.SendMutationAsync<dynamic>(request);
                var errors = response.Data?.inventorySetQuantities?.userErrors;

                // Transport-level GraphQL errors and the mutation's userErrors are joined into one
                // string, one line each; an empty string means success.
                string hata = "";
                if (response.Errors != null)
                    foreach (GraphQLError error in response.Errors)
                        hata = hata + error.Message + "\n";
                if (errors != null && errors.Count > 0)
                {
                    foreach (var error in errors)
                    {
                        hata = hata + $"{error.field}:{error.message}\n";
                    }
                }

                // A change the store rejects is reported as a failure with its errors' text.
                md.durum = hata == ""; md.deger = md.durum ? null : hata;
                return md;
            }
            catch (Exception ex)
            {
                // A failed ID lookup lands here as well, so the method returns a result rather
                // than throwing.
                md.durum = false; md.deger = ex.Message;
                return md;
            }
        }

        public async Task<string> GetInventoryItemIdAsync(string variantId)
        {
            var query = new GraphQLRequest
            {
                Query = @"
query($id: ID!) {
  productVariant(id: $id) {
    inventoryItem {
      id
    }
  }
}",
                Variables = new { id = variantId }
            };


            var response = await graphQLClient.SendQueryAsync<dynamic>(query);
            // Yields null when the response has no data, no matching variant or no inventory item.
            return response.Data?.productVariant?.inventoryItem?.id;
        }

    }
}
