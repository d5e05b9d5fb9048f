using Parser.Item;
using Parser.Relative;
using Parser.Source;
using Parser.Util;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;
using Tuple = Parser.Relative.Tuple;

namespace Source.Provider
{
    internal class XmlProvider : IProvider
    {
        private string source;
        private string table;
        private string section;

        public XmlProvider(string src, String name)
        {
            this.source = src;
            String[] sl = name.Split('.');
            if (sl.Length == 2)
            {
                this.section = sl[0];
                this.table = sl[1];
            }
            else
            {
                throw new Parser.Relative.SQLException("Illegal table name");
            }
        }

        private Tuple LoadTuple(XmlReader reader, MetaData meta)
        {
            Object[] values = new Object[meta.GetColumnCount()];
            NullItem ni = new NullItem();
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = ni;
            }
            int level = reader.Depth;
            while (reader.Read() && reader.Depth > level)
            {
                if (reader.IsStartElement())
                {
                    if (reader.Name.ToUpper().Equals("STR"))
                    {
                        String it = this.BuildFullName(reader.GetAttribute("ID"));
                        int i = meta.getColumnIndex(it);
                        values[i] = new StringItem(reader.ReadString());
                    }
                    else if (reader.Name.ToUpper().Equals("ASC"))
                    {
                        String it = this.BuildFullName(reader.GetAttribute("ID"));
                        int i = meta.getColumnIndex(it);
                        values[i] = new StringItem(reader.ReadString());
                    }
                    else if (reader.Name.ToUpper().Equals("DEC"))
                    {
                        String it = this.BuildFullName(reader.GetAttribute("ID"));
                        int i = meta.getColumnIndex(it);
                        values[i] = new IntegerItem(int.Parse(reader.ReadString()));
                    }
                    else if (reader.Name.ToUpper().Equals("HEX"))
                    {
                        String it = this.BuildFullName(reader.GetAttribute("ID"));
                        int i = meta.getColumnIndex(it);
                        values[i] = new IntegerItem(int.Parse(reader.ReadString(), NumberStyles.HexNumber));
                    }
                }
            }
            List list = new Parser.Util.ArrayList();
            for (int i = 0; i < values.Length; i++)
            {
                list.add(values[i]);
            }
            return new Tuple(meta, list);
        }

        private String BuildFullName(String item)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(this.section).Append('.').Append(this.table).Append('.').Append(item);
            return Helper.ReplaceName(sb.ToString());
        }

        private Relation InitRelation(XmlReader reader)
        {
            List list = new Parser.Util.ArrayList();
            Hashtable ht = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);
            int level = reader.Depth;
            int index = 0;
            while (reader.Read() && reader.Depth > level)
            {
                if (reader.IsStartElement())
                {
                    if (reader.Name.ToUpper().Equals("STR"))
                    {
                        String name = this.BuildFullName(reader.GetAttribute("ID"));
                        ht.Add(name, new HeadInfo(name, DataType.STRING, index++));
                        list.add(new StringItem(reader.ReadString()));
                    }
                    else if (reader.Name.ToUpper().Equals("ASC"))
                    {
                        String name = this.BuildFullName(reader.GetAttribute("ID"));
                        ht.Add(name, new HeadInfo(name, DataType.STRING, index++));
                        list.add(new StringItem(reader.ReadString()));
                    }
                    else if (reader.Name.ToUpper().Equals("DEC"))
                    {
                        String name = this.BuildFullName(reader.GetAttribute("ID"));
                        ht.Add(name, new HeadInfo(name, DataType.INTEGER, index++));
                        list.add(new IntegerItem(int.Parse(reader.ReadString())));
                    }
                    else if (reader.Name.ToUpper().Equals("HEX"))
                    {
                        String name = this.BuildFullName(reader.GetAttribute("ID"));
                        ht.Add(name, new HeadInfo(name, DataType.INTEGER, index++));
                        list.add(new IntegerItem(int.Parse(reader.ReadString(), NumberStyles.HexNumber)));
                    }
                }
            }
            MetaData meta = new MetaData(ht);
            Relation rel = new Relation(meta);
            rel.addTuple(new Tuple(meta, list));
            return rel;
        }

        private Relation LoadTable(XmlReader reader, MetaData meta)
        {
            Relation rel = new Relation(meta);
            while (reader.Read())
            {
                if (reader.IsStartElement() && reader.Name.ToUpper().Equals("TABLE")
                    && Helper.ReplaceName(reader.GetAttribute("ID").ToUpper()).Equals(table.ToUpper()))
                {
                    int level = reader.Depth;
                    while (reader.Read() && reader.Depth > level)
                    {
                        if (reader.Name.ToUpper().Equals("ROW"))
                        {
                            if (meta.GetColumnCount() == 0)
                            {
                                rel = this.InitRelation(reader);
                                meta = rel.getMetaData();
                            }
                            else
                            {
                                Tuple tup = this.LoadTuple(reader, meta);
                                rel.addTuple(tup);
                            }
                        }
                    }
                    break;
                }
            }
            return rel;
        }

        private MetaData LoadMetaTable(XmlReader reader)
        {
            Hashtable ht = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);
            while (reader.Read())
            {
                if (reader.IsStartElement() && reader.Name.ToUpper().Equals("TABLE")
                    && Helper.ReplaceName(reader.GetAttribute("ID").ToUpper()).Equals(this.table.ToUpper()))
                {
                    int level = reader.Depth;
                    int index = 0;
                    while (reader.Read() && reader.Depth > level)
                    {
                        if (reader.Name.ToUpper().Equals("ITEM"))
                        {
                            String item = reader.GetAttribute("ID");
                            int type = int.Parse(reader.GetAttribute("type"));
                            String name = this.BuildFullName(item);
                            if (type == 4)
                            {
                                type = DataType.STRING;
                            }
                            ht.Add(name, new HeadInfo(name, type, index++));
                        }
                    }
                    break;
                }
            }
            return new MetaData(ht);
        }

        private MetaData GetMetaData ()
        {
            MetaData meta = null;
            XmlReader xr = new XmlTextReader("metadata.xml") { XmlResolver = null };
            try
            {
                while (xr.Read())
                {
                    if (xr.IsStartElement() && xr.Name.ToUpper().Equals("SECTION")
                        && Helper.ReplaceName(xr.GetAttribute("ID").ToUpper()).Equals(this.section.ToUpper()))
                    {
                        meta = this.LoadMetaTable(xr);
                        break;
                    }
                }
            }
            finally
            {
                xr.Close();
            }
            if (meta == null)
            {
                throw new Parser.Relative.SQLException("Section: " + section + " cannot be found");
            }
            return meta;
        }

        public Relation GetRelation()
        {
            MetaData meta = null;
            Relation rellation = null;
            XmlReader xr = new XmlTextReader(source) { XmlResolver = null };
            try
            {
                meta = this.GetMetaData();
                rellation = new Relation(meta);
                while (xr.Read())
                {
                    if (xr.IsStartElement() && xr.Name.ToUpper().Equals("SECTION")
                        && Helper.ReplaceName(xr.GetAttribute("ID").ToUpper()).Equals(this.section.ToUpper()))
                    {
                        rellation = this.LoadTable(xr, meta);
                        break;
                    }
                }
            }
            catch (System.Xml.XmlException e)
            {
                throw new SQLException("Bad datafile format :" + e.Message, 2);
            }
            catch (FileNotFoundException)
            {
                throw new SQLException("Can not connect to Data Source", 1);
            }
            finally
            {
                xr.Close();
            }
            return rellation;
        }
    }
}
