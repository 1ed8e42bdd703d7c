/*
 * Builds product search requests, sends them and turns the XML answers into AmazonItemInfo lists.
 * The search methods fill a parameter dictionary, have SignedRequestHelper turn it into a request
 * URL for each result page, and pass each URL with one shared list to itemSearch, which appends
 * the parsed items and returns how many it added. Paging stops at the first page that adds
 * nothing, so a failed or error answer also ends it. searchAdvertise skips signing and sends one
 * plain query to a separate server, then parses its answer the same way.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Web;

namespace Quarivex.lib.amazon
{
    /// <summary>
    /// Holds no state between calls: every method builds its own parameters, helper and result
    /// list, and all fields are constants.
    /// </summary>
    class AmazonLib
    {
        private const string AWS_ACCESS_KEY_ID = "";
        private const string AWS_SECRET_KEY = "";
        private const string DESTINATION = "ecs.amazonaws.jp";
        private const string ASSOCIATE_TAG = "ASSOCIATE_TAG_PLACEHOLDER";
        /// <summary>
        /// XML namespace that FetchTitle requires on Message and Title elements; itemSearch matches
        /// names without any namespace.
        /// </summary>
        private const string NAMESPACE = "http://webservices.amazon.com/AWSECommerceService/2011-08-01";

        // 商品情報取得の定数
        private const string XML_ELEMENT_ITEM = "Item";
        /// <summary>
        /// itemSearch reads DetailPageURL and ItemAttributes only as direct children of an Item
        /// element, and the remaining names only as children of ItemAttributes.
        /// </summary>
        private const string XML_ELEMENT_DETAILPAGEURL = "DetailPageURL";
        private const string XML_ELEMENT_ITEMATTRIBUTES = "ItemAttributes";
        private const string XML_ELEMENT_MANUFACTURER = "Manufacturer";
        private const string XML_ELEMENT_ACTOR = "Actor";
        private const string XML_ELEMENT_AUTHOR = "Author";
        private const string XML_ELEMENT_PRODUCTGROUP = "ProductGroup";
        private const string XML_ELEMENT_TITLE = "Title";
        private const string XML_ELEMENT_DIRECTOR = "Director";

        //次のサーバーからのアドバタイズ情報取得URL
        private const string URL_ADVERTISE = "http://advertise.example/amazon.php?";

        /// <summary>
        /// 指定した条件で商品情報を検索する
        /// </summary>
        /// <param name="keyword"></param>
        /// <param name="searchIndex"></param>
        /// <param name="sortType"></param>
        /// <param name="pageNum"></param>
        /// <returns></returns>
        public List<AmazonItemInfo> search(
            string keyword,
            string searchIndex,
            string sortType,
            int pageNum
            )
        {
            // Shared across pages: itemSearch appends to this list, so page 2's items follow page
            // 1's in the result.
            List<AmazonItemInfo> itemList = new List<AmazonItemInfo>();

            IDictionary<string, string> param = new Dictionary<string, string>();
            param["Service"] = "AWSECommerceService";
            param["Version"] = "2011-08-01";
            param["Operation"] = "ItemSearch";
            param["Keywords"] = keyword;
            param["SearchIndex"] = searchIndex;
            param["AssociateTag"] = ASSOCIATE_TAG;

            // A null sortType leaves the Sort key out of the request entirely.
            if (sortType != null)
            {
                param["Sort"] = sortType;
            }


            SignedRequestHelper helper = new SignedRequestHelper(AWS_ACCESS_KEY_ID, AWS_SECRET_KEY, DESTINATION);
            // Pages are numbered from 1, and with pageNum 0 or less the loop never runs and an
            // empty list comes back. For pageNum 3, pages 1, 2 and 3 are requested unless one of
            // them adds no items.
            for (int i = 1; i <= pageNum; i++)
            {
                // The same dictionary is reused, so each page overwrites ItemPage and is signed
                // again; a URL signed once outside the loop would repeat page 1.
                param["ItemPage"] = "" + i;
                String requestUrl = helper.Sign(param);
                int getNumItem = itemSearch(requestUrl, itemList);
                // Zero means an empty page or a request that failed before any item was added,
                // because itemSearch catches its own errors; either way the later pages are
                // skipped.
                if (getNumItem == 0)
                {
                    break;
                }
            }
            return itemList;
        }

        /// <summary>
        /// 指定した条件で商品情報を検索し
        /// </summary>
        /// <param name="keywords"></param>
        /// <param name="searchIndex"></param>
        /// <param name="sortType"></param>
        /// <param name="pageNum"></param>
        /// <returns></returns>
        public List<AmazonItemInfo> search(
            string[] keywords,
            string searchIndex,
            string sortType,
            int pageNum
            )
        {
            // パイプ - でつないだワードに変更
            StringBuilder buffer = new StringBuilder();
            
            // Example: {"red", "car"} becomes "red | car"; the separator goes only between words,
            // so an empty array gives an empty keyword string.
            foreach (string s in keywords)
            {
                if (buffer.Length > 0) {
                    buffer.Append(" | ");
                }
                buffer.Append(s);
            }

            return search(buffer.ToString() , searchIndex , sortType , pageNum);
        }

        /// <summary>
        /// 指定した条件で商品情報を検索する
        /// </summary>
        /// <param name="searchIndex"></param>
        /// <param name="sortType"></param>
        /// <param name="pageNum"></param>
        /// <returns></returns>
        public List<AmazonItemInfo> searchNoKeyword(
            string searchIndex,
            string sortType,
            int pageNum
            )
        {
            List<AmazonItemInfo> itemList = new List<AmazonItemInfo>();

            IDictionary<string, string> param = new Dictionary<string, string>();
            param["Service"] = "AWSECommerceService";
            param["Version"] = "2011-08-01";
            param["Operation"] = "ItemSearch";
            // Unlike search, this request also sends Condition=All and a fixed keyword, since no
            // caller keyword is taken.
            param["Condition"] = "All";
            param["Keywords"] = "*";                        // '*' 1文字指定で全ての商品情報を取得できないようです
            param["SearchIndex"] = searchIndex;
            param["AssociateTag"] = ASSOCIATE_TAG;

            if (sortType != null)
            {
                param["Sort"] = sortType;
            }


            SignedRequestHelper helper = new SignedRequestHelper(AWS_ACCESS_KEY_ID, AWS_SECRET_KEY, DESTINATION);
            // Same page loop as search: it stops after pageNum pages or at the first page that
            // adds nothing.
            for (int i = 1; i <= pageNum; i++)
            {
                param["ItemPage"] = "" + i;
                String requestUrl = helper.Sign(param);
                int getNumItem = itemSearch(requestUrl, itemList);
                if (getNumItem == 0)
                {
                    break;
                }
            }
            return itemList;
        }

        /// <summary>
        /// 厳選！オススメ商品情報をサーバーから取得する
        /// </summary>
        /// <returns></returns>
        public List<AmazonItemInfo> searchAdvertise(string[] keywords)
        {
            List<AmazonItemInfo> itemList = new List<AmazonItemInfo>();

            StringBuilder URL = new StringBuilder();
            URL.Append(URL_ADVERTISE);

            // A null array is sent as keycount=0 with no key parameters, so the request still
            // carries a count.
            if( keywords == null ){
                URL.Append("keycount=0");

            }else{
                URL.Append("keycount=").Append(keywords.Length);

                for (int i = 0; i < keywords.Length; i++)
                {
                    URL.Append("&");
                    // Keys are numbered from 1 and each value is UTF-8 URL-encoded; for {"a b",
                    // "c"} the query becomes keycount=2&key1=a+b&key2=c.
                    URL.Append("key").Append((i + 1)).Append("=").Append(HttpUtility.UrlEncode(keywords[i], Encoding.UTF8));
                }
            }

            // One request only, with no signing and no paging; the returned count is ignored, and
            // a failure just leaves the list empty.
            itemSearch(URL.ToString(), itemList);
            return itemList;
        }
        
        /// <summary>
        /// 商品タイトルを取得する
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static string FetchTitle(string url)
        {
            // When the answer has a Message element in NAMESPACE this returns an "Error: ..."
            // string instead of null, so a non-null result is not always a title.
            string title;
            try
            {
                WebRequest request = WebRequest.Create(url);
                XmlDocument document = new XmlDocument();
                // A null resolver keeps Load from fetching any external DTD or entity the response
                // refers to.
                document.XmlResolver = null;
                using (WebResponse response = request.GetResponse())
                {
                    // The document is fully loaded before the using block disposes the response
                    // and its stream.
                    document.Load(response.GetResponseStream());
                }

                XmlNodeList errorMessageNodes = document.GetElementsByTagName("Message", NAMESPACE);
                    
                if (errorMessageNodes != null && errorMessageNodes.Count > 0)
                {
                    String message = errorMessageNodes.Item(0).InnerText;
                    return "Error: " + message + " (but signature worked)";
                }

                // Only the first Title in NAMESPACE is read; if there is none, Item(0) returns
                // null, the next line throws, and the catch turns that into a null result.
                XmlNode titleNode = document.GetElementsByTagName(XML_ELEMENT_TITLE , NAMESPACE).Item(0);
                title = titleNode.InnerText;
            }
            catch (Exception ex)
            {
                // ignore error; an error answer's response is closed so its connection is freed
                closeErrorResponse(ex);
                title = null;
            }
            return title;
        }

        /// <summary>
        /// itemSearchの検索結果を取得する
        /// </summary>
        /// <param name="url"></param>
        /// <param name="itemList"></param>
        /// <returns></returns>
        private int itemSearch(string url, List<AmazonItemInfo> itemList)
        {
            // Counts only the items added by this call, not the list's total, so the caller can
            // tell an empty page apart from earlier pages' items.
            int numItem = 0;

            try
            {
                WebRequest request = WebRequest.Create(url);
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                using (WebResponse response = request.GetResponse())
                {
                    document.Load(response.GetResponseStream());
                }

                // Matched by name without a namespace, so a Message element anywhere in the answer
                // counts as an error; the throw lands in this method's own catch and 0 is
                // returned, as no items were added yet.
                XmlNodeList errorMessageNodes = document.GetElementsByTagName("Message");
                if (errorMessageNodes != null && errorMessageNodes.Count > 0)
                {
                    String message = errorMessageNodes.Item(0).InnerText;
                    throw new Exception("Error: " + message + " (but signature worked)");
                }

                XmlNodeList itemNodes = document.GetElementsByTagName(XML_ELEMENT_ITEM);

                foreach (XmlNode itemNode in itemNodes)
                {
                    // Each Item element yields one AmazonItemInfo, added even when none of its
                    // children match, so a fully parsed page's count equals its number of Item
                    // elements.
                    AmazonItemInfo itemInfo = new AmazonItemInfo();
                    
                    foreach (XmlNode node in itemNode.ChildNodes)
                    {
                        // Text and whitespace nodes are skipped, and names are compared by
                        // LocalName, so a namespace prefix does not matter.
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            if( node.LocalName.Equals( XML_ELEMENT_DETAILPAGEURL )){          
                                itemInfo.DetailPageUrl = node.InnerText;
                            }else if( node.LocalName.Equals( XML_ELEMENT_ITEMATTRIBUTES )){
                                foreach (XmlNode childNode in node.ChildNodes) {
                                    if (childNode.NodeType == XmlNodeType.Element) {
                                        if (childNode.LocalName.Equals(XML_ELEMENT_MANUFACTURER))
                                        {
                                            itemInfo.Manufacturer = childNode.InnerText;
                                        }else if (childNode.LocalName.Equals(XML_ELEMENT_ACTOR))
                                        {
                                            // Actor and Director may repeat and are all collected
                                            // in order; Manufacturer, Author, ProductGroup and
                                            // Title are single fields, so a later duplicate
                                            // overwrites an earlier one.
                                            itemInfo.Actors.Add( childNode.InnerText );
                                        }
                                        else if (childNode.LocalName.Equals(XML_ELEMENT_DIRECTOR))
                                        {
                                            itemInfo.Directors.Add(childNode.InnerText);
                                        }
                                        else if (childNode.LocalName.Equals(XML_ELEMENT_AUTHOR))
                                        {
                                            itemInfo.Author = childNode.InnerText;
                                        }
                                        else if (childNode.LocalName.Equals(XML_ELEMENT_PRODUCTGROUP))
                                        {
                                            itemInfo.ProductGroup = childNode.InnerText;
                                        }
                                        else if (childNode.LocalName.Equals(XML_ELEMENT_TITLE))
                                        {
                                            itemInfo.Title = childNode.InnerText;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    itemList.Add( itemInfo );
                    numItem++;
                }
            }
            catch (Exception ex)
            {
                // ignore error; an error answer's response is closed so its connection is freed
                closeErrorResponse(ex);
            }

            return numItem;
        }

        /// <summary>
        /// Closes the response carried by a WebException, such as one thrown for an HTTP error
        /// status; any other exception, or one without a response, is left alone.
        /// </summary>
        private static void closeErrorResponse(Exception ex)
        {
            WebException webException = ex as WebException;
            if (webException != null && webException.Response != null)
            {
                webException.Response.Close();
            }
        }
    }

    /// <summary>
    /// Orders strings by UTF-16 code unit, independent of culture: "Zeta" sorts before "alpha"
    /// because 'Z' (90) is below 'a' (97).
    /// </summary>
    class ParamComparer : IComparer<String>
    {
        public int Compare(String p1, String p2)
        {
            return String.CompareOrdinal(p1, p2);
        }
    }

}
