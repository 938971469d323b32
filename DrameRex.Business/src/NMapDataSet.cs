using System;
using System.Data;

namespace DrameRex.Business
{
    #region NMap typed DataSet ===========================================================================================
    /// <summary>
    /// Typed DataSet over the XML that "nmap -O -oX" writes. It holds only the tables that
    /// NMapFileSource reads (host, hostnames, hostname, address, os, osmatch, osclass); ReadXml
    /// skips every other element and attribute of the file. The tables are tied by nested
    /// relations, so each child row knows the element it was read under.
    /// </summary>
    public class NMapDataSet : DataSet
    {
        #region Constructor
        /// <summary>
        /// Builds the schema: the root element is "nmaprun", each table is named as its element.
        /// </summary>
        public NMapDataSet()
        {
            DataSetName = "nmaprun";
            Tables.Add(new NMapDataTable<hostRow>("host", b => new hostRow(b)));
            Tables.Add(new NMapDataTable<hostnamesRow>("hostnames", b => new hostnamesRow(b)));
            Tables.Add(new NMapDataTable<hostnameRow>("hostname", b => new hostnameRow(b), "name"));
            Tables.Add(new NMapDataTable<addressRow>("address", b => new addressRow(b), "addr"));
            Tables.Add(new NMapDataTable<osRow>("os", b => new osRow(b)));
            Tables.Add(new NMapDataTable<osmatchRow>("osmatch", b => new osmatchRow(b)));
            Tables.Add(new NMapDataTable<osclassRow>("osclass", b => new osclassRow(b), "osfamily"));
            AddNestedRelation("host", "hostnames");
            AddNestedRelation("hostnames", "hostname");
            AddNestedRelation("host", "address");
            AddNestedRelation("host", "os");
            AddNestedRelation("os", "osmatch");
            AddNestedRelation("osmatch", "osclass");
        }
        #endregion

        #region Schema helpers
        /// <summary>
        /// Gives the parent an auto-numbered hidden key "parent_Id", the child a hidden column of
        /// the same name, and joins them by a nested relation named "parent_child".
        /// </summary>
        private void AddNestedRelation(string parent, string child)
        {
            var parentTable = Tables[parent];
            var key = parentTable.Columns[parent + "_Id"];
            if (key == null)
            {
                key = new DataColumn(parent + "_Id", typeof(int), null, MappingType.Hidden)
                {
                    AutoIncrement = true,
                    AllowDBNull = false
                };
                parentTable.Columns.Add(key);
            }

            var foreignKey = new DataColumn(parent + "_Id", typeof(int), null, MappingType.Hidden);
            Tables[child].Columns.Add(foreignKey);
            Relations.Add(new DataRelation(parent + "_" + child, key, foreignKey, false) { Nested = true });
        }
        #endregion

        #region Tables
        /// <summary>
        /// A table named as the element it maps, with a string column for each XML attribute read,
        /// whose rows are of type TRow.
        /// </summary>
        private class NMapDataTable<TRow> : DataTable where TRow : DataRow
        {
            private readonly Func<DataRowBuilder, TRow> createRow;
            private readonly string[] attributes;

            public NMapDataTable(string name, Func<DataRowBuilder, TRow> createRow, params string[] attributes) : base(name)
            {
                this.createRow = createRow;
                this.attributes = attributes;
                foreach (var attribute in attributes)
                {
                    Columns.Add(new DataColumn(attribute, typeof(string), null, MappingType.Attribute));
                }
            }

            protected override Type GetRowType() => typeof(TRow);

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => createRow(builder);

            protected override DataTable CreateInstance() => new NMapDataTable<TRow>(TableName, createRow, attributes);
        }
        #endregion

        #region Rows
        /// <summary>A scanned host.</summary>
        public class hostRow : DataRow
        {
            internal hostRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>The hostnames elements of this host.</summary>
            public hostnamesRow[] GethostnamesRows() => (hostnamesRow[])GetChildRows("host_hostnames");

            /// <summary>The address elements of this host.</summary>
            public addressRow[] GetaddressRows() => (addressRow[])GetChildRows("host_address");

            /// <summary>The os elements of this host.</summary>
            public osRow[] GetosRows() => (osRow[])GetChildRows("host_os");
        }

        /// <summary>The list of names of a host.</summary>
        public class hostnamesRow : DataRow
        {
            internal hostnamesRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>The hostname elements of this list.</summary>
            public hostnameRow[] GethostnameRows() => (hostnameRow[])GetChildRows("hostnames_hostname");
        }

        /// <summary>One name of a host.</summary>
        public class hostnameRow : DataRow
        {
            internal hostnameRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>The "name" attribute; null when absent.</summary>
            public string name => this["name"] as string;
        }

        /// <summary>One address of a host.</summary>
        public class addressRow : DataRow
        {
            internal addressRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>The "addr" attribute; null when absent.</summary>
            public string addr => this["addr"] as string;
        }

        /// <summary>The OS detection result of a host.</summary>
        public class osRow : DataRow
        {
            internal osRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>The osmatch elements of this result.</summary>
            public osmatchRow[] GetosmatchRows() => (osmatchRow[])GetChildRows("os_osmatch");
        }

        /// <summary>One OS guess.</summary>
        public class osmatchRow : DataRow
        {
            internal osmatchRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>The osclass elements of this guess.</summary>
            public osclassRow[] GetosclassRows() => (osclassRow[])GetChildRows("osmatch_osclass");
        }

        /// <summary>One OS class of a guess.</summary>
        public class osclassRow : DataRow
        {
            internal osclassRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>The "osfamily" attribute; null when absent.</summary>
            public string osfamily => this["osfamily"] as string;
        }
        #endregion
    }
    #endregion
}
