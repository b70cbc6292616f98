/*
 * Makes sure a product has an image with a given alt text through the store's GraphQL API, using
 * the class's graphQLClient. It first reads the product's first 100 media items. If none of them
 * is a matching image, it sends a productCreateMedia mutation with the image URL. The outcome is
 * returned in model.cs_metodDonen: durum is the success flag, deger holds a message or the
 * collected errors, and isKayitVar is set only when a matching image already exists.
 */
using GraphQL;
using GraphQL.Client.Http;
using System;
using GraphQL.Client.Serializer.Newtonsoft;
using System.Threading.Tasks;

namespace xmltoShopify
{
    public partial class dalController
    {
        public async Task<model.cs_metodDonen> CheckAndUploadImageAsync(string _productId, string _imageAltText, string _imageUrl)
        {
            model.cs_metodDonen md = new model.cs_metodDonen();

            // Adım 1: Ürün resimlerini getir
            var queryRequest = new GraphQLRequest
            {
                Query = @"
query getProductImages($productId: ID!) {
  product(id: $productId) {
    media(first: 100) {
      edges {
        node {
          alt
          mediaContentType
          ... on MediaImage {
            image {
              originalSrc
            }
          }
        }
      }
    }
  }
}",
                Variables = new { productId = _productId }
            };

            GraphQLResponse<dynamic> queryResponse = await graphQLClient.SendQueryAsync<dynamic>(queryRequest);
            // If the product or its media is missing, mediaEdges is null and needsUpload stays
            // true, so the upload is still attempted.
            dynamic mediaEdges = queryResponse.Data?.product?.media?.edges;
            bool needsUpload = true;

            // Adım 2: Uygun resim var mı diye kontrol et
            if (mediaEdges != null)
            {
                // Only the first 100 media items fetched by the query are checked.
                foreach (var edge in mediaEdges)
                {
                    string mediaType = edge.node?.mediaContentType?.ToString();
                    string alt = edge.node?.alt?.ToString();
                    // The image object is read as a string, so media with no image object give an
                    // empty value and never count as a match.
                    string image = edge.node?.image?.ToString();

                    // The alt text must match exactly, including case.
                    if (mediaType == "IMAGE" && alt == _imageAltText && !string.IsNullOrEmpty(image))
                    {
                        needsUpload = false;
                        break;
                    }
                }
            }

            if (!needsUpload)
            {
                md.durum = true;
                md.deger = "Zaten uygun bir resim var";
                md.isKayitVar = true;
                return md;
            }

            // Adım 3: Uygun bir resim bulunamadı, yeni bir resim yükle
            var request = new GraphQLRequest
            {
                Query = @"
mutation productCreateMedia($productId: ID!, $media: [CreateMediaInput!]!) {
  productCreateMedia(productId: $productId, media: $media) {
    media {
      mediaContentType
      alt
      status
      ... on MediaImage {
        id
        image {
          originalSrc
        }
      }
    }
    userErrors {
      field
      message
    }
  }
}",
                Variables = new
                {
                    productId = _productId,
                    media = new[]
                    {
                        new
                        {
                            alt = _imageAltText,
                            mediaContentType = "IMAGE",
                            originalSource = new Uri(_imageUrl).AbsoluteUri
                        }
                    }
                }
            };

            GraphQLResponse<dynamic> uploadResponse = await graphQLClient.SendMutationAsync<dynamic>(request);
            // Request-level GraphQL errors are joined one message per line, and durum is set to
            // false.
            if (uploadResponse.Errors != null)
            {
                string hata = "";
                foreach (GraphQLError error in uploadResponse.Errors)
                    hata += error.Message + "\n";
                md.durum = false;
                md.deger = hata;
                return md;
            }
            dynamic errors = uploadResponse.Data?.productCreateMedia?.userErrors;
            
            // userErrors are validation failures returned inside the data. An empty list means the
            // media was created, and each entry is formatted as "field: message".
            if (errors != null && errors.Count > 0)
            {
                string hata = "";
                foreach (var error in errors)
                {
                    hata += string.Format("{0}: {1}\n", error.field, error.message);

                }
                md.durum = false;
                md.deger = hata;
                return md;
            }

            // On success deger is empty and isKayitVar keeps its default value.
            md.durum = true;
            md.deger = "";

            return md;
        }
    }
}
