/*
 * The structure of a whole database: its tables in reader order, its views and the settings the
 * destination file is created with. Convert turns a source structure into the destination one,
 * and Load applies a script file to it.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;

namespace VistaDBStructure
{
    #region class DatabaseStructure
    public class DatabaseStructure
    {
        #region class ViewCollection
        /// <summary>
        /// The views of a database, created after all tables.
        /// </summary>
        public class ViewCollection : Collection<ViewStructure>
        {
        }
        #endregion

        #region Constructors
        public DatabaseStructure(TableStructure[] tables, ViewStructure[] views, int lcid, bool caseSensitive,
                                 string description, int clusterSize)
        {
            this.tables = tables;
            this.Views = new ViewCollection();
            foreach (ViewStructure view in views ?? new ViewStructure[0])
                this.Views.Add(view);
            this.LCID = lcid;
            this.CaseSensitive = caseSensitive;
            this.Description = description;
            this.ClusterSize = clusterSize;
        }

        /// <summary>
        /// For sources without views, such as SQL Server CE.
        /// </summary>
        public DatabaseStructure(TableStructure[] tables, int lcid, bool caseSensitive, string description, int clusterSize)
            : this(tables, null, lcid, caseSensitive, description, clusterSize)
        {
        }
        #endregion

        #region Private members
        private TableStructure[] tables;
        #endregion

        #region Properties
        public int TableCount
        {
            get
            {
                return this.tables.Length;
            }
        }

        public TableStructure this[int index]
        {
            get
            {
                return this.tables[index];
            }
        }

        public ViewCollection Views { get; }
        public string Description { get; }
        public int ClusterSize { get; }
        public int LCID { get; }
        public bool CaseSensitive { get; }
        #endregion

        #region Convert
        /// <summary>
        /// Returns the destination structure: copies of the tables in the same order, so table i
        /// of both is the same table, with the VistaDB type of each column and the given LCID;
        /// views, description and the other settings are kept. SQL Server and SQL Server CE share
        /// their type names, so every migration type converts alike.
        /// </summary>
        public DatabaseStructure Convert(int migrationType, int lcid)
        {
            TableStructure[] tables = new TableStructure[this.tables.Length];
            for (int i = 0; i < tables.Length; i++)
                tables[i] = this.tables[i].Convert();
            ViewStructure[] views = new ViewStructure[this.Views.Count];
            this.Views.CopyTo(views, 0);
            return new DatabaseStructure(tables, views, lcid, this.CaseSensitive, this.Description, this.ClusterSize);
        }
        #endregion

        #region Load
        /// <summary>
        /// Applies a script file such as
        /// &lt;Database&gt;&lt;Table Name="Orders" Checked="false"/&gt;
        /// &lt;Table Name="Customers"&gt;&lt;Column Name="Photo" Checked="false"/&gt;&lt;/Table&gt;
        /// &lt;View Name="BigOrders"&gt;SELECT * FROM Orders&lt;/View&gt;&lt;/Database&gt;.
        /// Table and Column set Checked of the table or column of that name (true when the
        /// attribute is missing; a name that matches nothing changes nothing), and each View adds
        /// a view created from its SELECT statement.
        /// </summary>
        public void Load(string fileName)
        {
            XmlDocument script = new XmlDocument();
            script.Load(fileName);
            foreach (XmlElement tableNode in script.DocumentElement.SelectNodes("Table"))
            {
                foreach (TableStructure table in this.tables)
                {
                    if (!String.Equals(table.TableName, tableNode.GetAttribute("Name"), StringComparison.OrdinalIgnoreCase))
                        continue;
                    table.Checked = IsChecked(tableNode);
                    foreach (XmlElement columnNode in tableNode.SelectNodes("Column"))
                    {
                        foreach (ColumnStructure column in table.Columns)
                        {
                            if (String.Equals(column.ColumnName, columnNode.GetAttribute("Name"), StringComparison.OrdinalIgnoreCase))
                                column.Checked = IsChecked(columnNode);
                        }
                    }
                }
            }
            foreach (XmlElement viewNode in script.DocumentElement.SelectNodes("View"))
            {
                string name = viewNode.GetAttribute("Name");
                this.Views.Add(new ViewStructure(name, "CREATE VIEW [" + name.Replace("]", "]]") + "] AS " + viewNode.InnerText, null));
            }
        }

        private static bool IsChecked(XmlElement node)
        {
            return !node.HasAttribute("Checked") || XmlConvert.ToBoolean(node.GetAttribute("Checked"));
        }
        #endregion
    }
    #endregion
}
