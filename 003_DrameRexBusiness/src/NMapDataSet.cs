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
            Tables.Add(new hostDataTable());
            Tables.Add(new hostnamesDataTable());
            Tables.Add(new hostnameDataTable());
            Tables.Add(new addressDataTable());
            Tables.Add(new osDataTable());
            Tables.Add(new osmatchDataTable());
            Tables.Add(new osclassDataTable());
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

        /// <summary>
        /// Adds a string column read from the XML attribute of the same name.
        /// </summary>
        private static void AddAttributeColumn(DataTable table, string name)
        {
            table.Columns.Add(new DataColumn(name, typeof(string), null, MappingType.Attribute));
        }
        #endregion

        #region Tables
        /// <summary>
        /// Base of the typed tables: makes the table create rows of type TRow.
        /// </summary>
        public abstract class NMapDataTable<TRow> : DataTable where TRow : DataRow
        {
            /// <summary>
            /// Creates the table with the element name it maps.
            /// </summary>
            protected NMapDataTable(string name) : base(name)
            {
            }

            /// <inheritdoc />
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            /// <summary>
            /// Creates the typed row for the builder.
            /// </summary>
            protected abstract TRow CreateRow(DataRowBuilder builder);

            /// <inheritdoc />
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return CreateRow(builder);
            }
        }

        /// <summary>The "host" elements.</summary>
        public class hostDataTable : NMapDataTable<hostRow>
        {
            /// <summary>Creates the table.</summary>
            public hostDataTable() : base("host")
            {
            }

            /// <inheritdoc />
            protected override hostRow CreateRow(DataRowBuilder builder) => new hostRow(builder);

            /// <inheritdoc />
            protected override DataTable CreateInstance() => new hostDataTable();
        }

        /// <summary>The "hostnames" elements under a host.</summary>
        public class hostnamesDataTable : NMapDataTable<hostnamesRow>
        {
            /// <summary>Creates the table.</summary>
            public hostnamesDataTable() : base("hostnames")
            {
            }

            /// <inheritdoc />
            protected override hostnamesRow CreateRow(DataRowBuilder builder) => new hostnamesRow(builder);

            /// <inheritdoc />
            protected override DataTable CreateInstance() => new hostnamesDataTable();
        }

        /// <summary>The "hostname" elements under hostnames.</summary>
        public class hostnameDataTable : NMapDataTable<hostnameRow>
        {
            /// <summary>Creates the table with its "name" attribute.</summary>
            public hostnameDataTable() : base("hostname")
            {
                AddAttributeColumn(this, "name");
            }

            /// <inheritdoc />
            protected override hostnameRow CreateRow(DataRowBuilder builder) => new hostnameRow(builder);

            /// <inheritdoc />
            protected override DataTable CreateInstance() => new hostnameDataTable();
        }

        /// <summary>The "address" elements under a host.</summary>
        public class addressDataTable : NMapDataTable<addressRow>
        {
            /// <summary>Creates the table with its "addr" attribute.</summary>
            public addressDataTable() : base("address")
            {
                AddAttributeColumn(this, "addr");
            }

            /// <inheritdoc />
            protected override addressRow CreateRow(DataRowBuilder builder) => new addressRow(builder);

            /// <inheritdoc />
            protected override DataTable CreateInstance() => new addressDataTable();
        }

        /// <summary>The "os" element under a host.</summary>
        public class osDataTable : NMapDataTable<osRow>
        {
            /// <summary>Creates the table.</summary>
            public osDataTable() : base("os")
            {
            }

            /// <inheritdoc />
            protected override osRow CreateRow(DataRowBuilder builder) => new osRow(builder);

            /// <inheritdoc />
            protected override DataTable CreateInstance() => new osDataTable();
        }

        /// <summary>The "osmatch" elements under os.</summary>
        public class osmatchDataTable : NMapDataTable<osmatchRow>
        {
            /// <summary>Creates the table.</summary>
            public osmatchDataTable() : base("osmatch")
            {
            }

            /// <inheritdoc />
            protected override osmatchRow CreateRow(DataRowBuilder builder) => new osmatchRow(builder);

            /// <inheritdoc />
            protected override DataTable CreateInstance() => new osmatchDataTable();
        }

        /// <summary>The "osclass" elements under osmatch.</summary>
        public class osclassDataTable : NMapDataTable<osclassRow>
        {
            /// <summary>Creates the table with its "osfamily" attribute.</summary>
            public osclassDataTable() : base("osclass")
            {
                AddAttributeColumn(this, "osfamily");
            }

            /// <inheritdoc />
            protected override osclassRow CreateRow(DataRowBuilder builder) => new osclassRow(builder);

            /// <inheritdoc />
            protected override DataTable CreateInstance() => new osclassDataTable();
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
