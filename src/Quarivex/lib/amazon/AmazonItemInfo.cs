/*
 * Holds the descriptive fields of one Amazon catalog item as plain get/set properties, with
 * nothing checked on what is stored.
 */
using System;
using System.Collections.Generic;

namespace Quarivex.lib.amazon
{
    public class AmazonItemInfo
    {

        /// <summary>
        /// Starts both name lists empty, so Actors and Directors can be added to without a null
        /// check unless a caller later assigns null through the setters.
        /// </summary>
        public AmazonItemInfo()
        {
            actors = new List<String>();
            directors = new List<String>();
        }

        private String title;
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        private String author;
        public string Author
        {
            get { return author; }
            set { author = value; }
        }
        private List<String> actors;
        public List<String> Actors
        {
            get { return actors; }
            set { actors = value; }
        }
        private List<String> directors;
        public List<String> Directors
        {
            get { return directors; }
            set { directors = value; }
        }
        private String manufacturer;
        public string Manufacturer
        {
            get { return manufacturer; }
            set { manufacturer = value; }
        }
        private String productGroup;
        public string ProductGroup
        {
            get { return productGroup; }
            set { productGroup = value; }
        }
        /// <summary>
        /// Stored as given; no URL format is checked.
        /// </summary>
        private String detailPageUrl;
        public string DetailPageUrl
        {
            get { return detailPageUrl; }
            set { detailPageUrl = value; }
        }
    }
}
