/*
 * Sends four GraphQL operations through the class's graphQLClient: a full product update, a
 * status-only update, a product lookup by handle and a variant lookup by barcode. Each method
 * builds a query string and a variables object, awaits the client, and wraps the outcome in a
 * cs_metodDonen. On success durum is true and deger holds the raw dynamic response. On an
 * exception durum is false and deger holds the exception message. The methods share no state
 * besides the client and need no particular call order.
 */
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Dynamic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.XPath;
using xmltoShopify.model;

namespace xmltoShopify
{
    public partial class dalController
    {
        public async Task<cs_metodDonen> productUpdate(String _productId, String _title, String _descriptionHtml, String _handle, String _marka, String _productType)
        {
            cs_metodDonen md = new cs_metodDonen();

            try
            {
                string mutation = @"
            mutation ProductUpdate($product: ProductUpdateInput!) {
               productUpdate(product: $product) {
                product {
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

                // An ExpandoObject is used so that its member names serialize as the field names
                // of the product input object.
                dynamic product = new ExpandoObject();
                product.id = _productId;                               // GID format
                product.title = _title;
                product.descriptionHtml = _descriptionHtml;
                product.handle = _handle;
                product.vendor = _marka;
                product.productType = _productType;
                // Tags repeat the brand and product type already sent as vendor and productType,
                // so both values appear twice in the payload.
                product.tags = new List<string> { _marka, _productType };

                dynamic variables = new ExpandoObject();
                // The key must be named product to bind to the $product variable declared in the
                // mutation.
                variables.product = product;

                var request = new GraphQLRequest
                {
                    Query = mutation,
                    Variables = variables
                };

                // Server-side userErrors do not raise an exception, so a rejected update still
                // returns durum true; callers must inspect the response data.
                var response = await graphQLClient.SendMutationAsync<dynamic>(request);

                md.durum = true;
                md.deger = response;

                return md;
            }
            catch (Exception e)
            {
                // Only the message is kept, so the exception type and stack trace are not passed
                // back to the caller.
                md.durum = false;
                md.deger = e.Message;
                return md;
            }
        }

        public async Task<cs_metodDonen> productStatusUpdate(String _productId, String _status)
        {
            cs_metodDonen md = new cs_metodDonen();

            try
            {
                string mutation = @"
            mutation productUpdate($input: ProductInput!) {
  productUpdate(input: $input) {
    product {
      id
      title
      status
    }
    userErrors {
      field
      message
    }
  }
}
        ";

                dynamic input = new ExpandoObject();
                input.id = _productId;                               // GID format
                // The status string is sent unchanged, with no check here that it is a value the
                // API accepts.
                input.status = _status;

                dynamic variables = new ExpandoObject();
                // This mutation declares $input rather than $product, so the key here is input.
                variables.input = input;

                var request = new GraphQLRequest
                {
                    Query = mutation,
                    Variables = variables
                };

                var response = await graphQLClient.SendMutationAsync<dynamic>(request);

                md.durum = true;
                md.deger = response;

                return md;
            }
            catch (Exception e)
            {
                md.durum = false;
                md.deger = e.Message;
                return md;
            }
        }
        public async Task<cs_metodDonen> productExistsAsync(string _handle)
        {
            cs_metodDonen md = new cs_metodDonen();

            try
            {
                string query = @"
    query ProductCheck($query: String!) {
      products(first: 1, query: $query) {
        edges {
          node {
            id
            title
            handle
            variants(first: 1) {
              edges {
                node {
                  id
                  sku
                }
              }
            }
          }
        }
      }
    }";
                // For a handle such as blue-shirt the search string becomes handle:blue-shirt.
                // Because of first: 1, at most one product and its first variant come back, and
                // empty edges mean no match.
                var variables = new { query = "handle:" + _handle };

                var request = new GraphQLRequest
                {
                    Query = query,
                    Variables = variables
                };

                // This is a read, so it uses SendQueryAsync rather than SendMutationAsync.
                var response = await graphQLClient.SendQueryAsync<dynamic>(request);

                md.durum = true;
                md.deger = response;

                return md;
            }
            catch (Exception e)
            {
                md.durum = false;
                md.deger = e.Message;
                return md;
            }
        }
        public async Task<cs_metodDonen> variantExistsAsync(string _barcode)
        {
            cs_metodDonen md = new cs_metodDonen();

            try
            {
                string query = @"
        query GetVariantByBarcode($barcode: String!) {
          productVariants(first: 10, query: $barcode) {
            nodes {
              id
              title
              sku
              barcode
            }
          }
        }";
                // For a barcode 123 the filter becomes barcode:123. Up to ten matching variants
                // are returned under nodes, and an empty list means none was found.
                var variables = new { barcode = "barcode:" + _barcode };

                var request = new GraphQLRequest
                {
                    Query = query,
                    Variables = variables
                };

                var response = await graphQLClient.SendQueryAsync<dynamic>(request);

                md.durum = true;
                md.deger = response;

                return md;
            }
            catch (Exception e)
            {
                // Failures follow the same durum and deger convention as the other three methods,
                // so callers can treat all four results alike.
                md.durum = false;
                md.deger = e.Message;
                return md;
            }
        }
    }
}
