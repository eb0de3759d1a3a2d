// Stand-in for the ERP's SQL Server database (not the real schema or procedures): its tables in
// memory, the procedures DataAccess calls and the few SQL statements it sends, seeded from seed.sql.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Beltaro.Erp.Stubs
{
    public class ErpDatabase
    {
        public class Column
        {
            public string Name = "", Type = "nvarchar";
            public bool Identity;
            public object? Default;
            public string? References;
        }

        public class SqlError : Exception
        {
            public readonly int Number;
            public SqlError(int number, string message) : base(message) { Number = number; }
        }

        public class Table
        {
            public string Name = "";
            public List<Column> Columns = new List<Column>();
            public List<object?[]> Rows = new List<object?[]>();
            public long NextIdentity = 1;
        }

        // "TABLE: COLUMN [type] [identity | default | references TABLE], ..."; no type means nvarchar.
        static readonly string[] Schema =
        {
            "CTB_CONTROLE_RELATORIO_EQUALS: ID_CONTROLE_RELATORIO bigint identity, ID_RELATORIO bigint, DATA_INI datetime, DATA_FIM datetime, ID_GERACAO bigint, STATUS_GERACAO smallint 0, QUANTIDADE_PAGINAS int 0, ID_GERACAO_EXCLUIDO bit 0, OBS, ID_GRUPO_EQUALS",
            "CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD: ID_CONTROLE_RELATORIO bigint references CTB_CONTROLE_RELATORIO_EQUALS, NSR, FILIACAO, ESTABELECIMENTO, ESTABELECIMENTOERP, IDADQUIRENTE, ADQUIRENTE, IDMOVIMENTO, MOVIMENTO, DTMOVIMENTO, LOTE, LOTEUNICO, PARCELA, BANCO, AGENCIA, CONTA, SINAL, VLBRUTO, VLCOMISSAO, VLLIQUIDO, IDBANDEIRA, BANDEIRA, IDPRODUTO, PRODUTO, DTVENDA, HRVENDA, AUTORIZACAO, NSU, TID, PEDIDOADQ, CARTAO, TERMINAL, PARCELAS, VDA_STATUS, VDA_CONC, DTVENCIMENTO, CLIENTE_CODIGO, CLIENTE_NOME, IDUNICOERP, IDUNICONEGOCIO, SINALDIFERENCA, VLDIFERENCA, MOTIVOANULA, IDMOVFINAN",
            "CTB_CHEQUE_CARTAO_EQUALS_LOG: ID_CARTAO_LOG bigint identity, ID_CARTAO bigint, ID_CABECALHO bigint, ID_CONTROLE_RELATORIO bigint, COD_FILIAL, DATA_LOG datetime, ERRO",
            "LX_PROCESSO_LOG: ID_PROCESSO_LOG bigint identity, STATUS int, COMANDO, PROCESSO, ORIGEM, DATA_LOG datetime",
            "PARAMETROS: PARAMETRO, VALOR_ATUAL",
        };

        const string Controle = "CTB_CONTROLE_RELATORIO_EQUALS";

        public readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS"] = $"SELECT * FROM {Controle} WHERE ID_CONTROLE_RELATORIO = @ID_CONTROLE_RELATORIO",
            ["LX_GERAR_CTB_CONTROLE_RELATORIO_EQUALS"] = $"INSERT INTO {Controle} (ID_RELATORIO, DATA_INI, DATA_FIM, ID_GERACAO, STATUS_GERACAO) VALUES (@ID_RELATORIO, @DATA_INI, @DATA_FIM, @ID_GERACAO, @STATUS_GERACAO); SET @ID_CONTROLE_RELATORIO = SCOPE_IDENTITY()",
            ["LX_ALTERAR_CTB_CONTROLE_RELATORIO"] = $"UPDATE {Controle} SET ID_GERACAO = @ID_GERACAO, STATUS_GERACAO = @STATUS_GERACAO, ID_GRUPO_EQUALS = @ID_GRUPO_EQUALS WHERE ID_CONTROLE_RELATORIO = @ID_CONTROLE_RELATORIO",
            ["LX_EXCLUIR_CTB_CONTROLE_RELATORIO_EQUALS"] = $"UPDATE {Controle} SET STATUS_GERACAO = @STATUS_GERACAO, ID_GERACAO_EXCLUIDO = 1 WHERE ID_GERACAO = @ID_GERACAO",
            ["LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS_ID_GERACAO"] = $"SELECT * FROM {Controle} WHERE ID_GERACAO = @ID_GERACAO",
            ["LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS_STATUS_GERACAO"] = $"SELECT * FROM {Controle} WHERE ID_GERACAO > 0 AND ID_GERACAO_EXCLUIDO = 0 AND QUANTIDADE_PAGINAS = 0",
            ["LX_ALTERAR_CTB_CONTROLE_RELATORIO_EQUALS_STATUS_GERACAO"] = $"UPDATE {Controle} SET STATUS_GERACAO = @STATUS_GERACAO, QUANTIDADE_PAGINAS = @QUANTIDADE_PAGINAS, OBS = @OBS WHERE ID_GERACAO = @ID_GERACAO",
            ["LX_ALTERAR_CTB_CONTROLE_RELATORIO_EQUALS_STATUS_GERACAO_ERRO"] = $"UPDATE {Controle} SET STATUS_GERACAO = @STATUS_GERACAO, QUANTIDADE_PAGINAS = @QUANTIDADE_PAGINAS, OBS = @OBS WHERE ID_GERACAO = @ID_GERACAO",
            ["LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD"] = $"SELECT * FROM {Controle} WHERE ID_GERACAO_EXCLUIDO = 0 AND QUANTIDADE_PAGINAS > 0",
        };

        public ErpDatabase(string seedSql)
        {
            foreach (string definition in Schema)
            {
                string[] parts = definition.Split(':');
                var table = new Table { Name = parts[0] };
                foreach (string[] words in parts[1].Split(',').Select(c => c.Trim().Split(' ')))
                {
                    var column = new Column { Name = words[0], Type = words.Length > 1 ? words[1] : "nvarchar" };
                    if (words.Length > 2 && words[2] == "identity") column.Identity = true;
                    else if (words.Length > 3) column.References = words[3];
                    else if (words.Length > 2) column.Default = ToType(column, long.Parse(words[2]));
                    table.Columns.Add(column);
                }
                Tables[table.Name] = table;
            }
            var download = Tables[Controle + "_DOWNLOAD"].Columns.Select(c => c.Name).ToList();
            Procedures["LX_GERAR_CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD"] = $"INSERT INTO {Controle}_DOWNLOAD ({string.Join(", ", download)}) VALUES ({string.Join(", ", download.Select(c => "@" + c))})";
            Execute(seedSql, new Dictionary<string, object?>(), null);
        }

        public static SqlError Error(int number, string message) => new SqlError(number, message);

        public Table GetTable(string name)
        {
            name = name.Replace("[", "").Replace("]", "").Split('.').Last();
            return Tables.TryGetValue(name, out Table? table) ? table : throw Error(208, $"Invalid object name '{name}'.");
        }

        static int IndexOf(Table table, string column)
        {
            int index = table.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : throw Error(207, $"Invalid column name '{column}'.");
        }

        public static object? ToType(Column column, object? value)
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                // For bit, text such as '1' or '0' fails with error 245 here because
                // Convert.ToBoolean only parses 'True' or 'False', while SQL Server converts the
                // strings '1', '0', 'TRUE' and 'FALSE' to bit.
                return value == null ? null : column.Type switch
                {
                    "bigint" => Convert.ToInt64(value, inv),
                    "int" => Convert.ToInt32(value, inv),
                    "smallint" => Convert.ToInt16(value, inv),
                    "bit" => Convert.ToBoolean(value, inv),
                    "datetime" => Convert.ToDateTime(value, inv),
                    _ => Convert.ToString(value, inv),
                };
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw Error(245, $"Conversion failed when converting '{value}' to data type {column.Type}.");
            }
        }

        /// <summary>Adds a row; undo, when a transaction is open, learns how to take it back.</summary>
        public void Insert(Table table, IList<string> columns, IList<object?> values, List<Action>? undo)
        {
            if (columns.Count != values.Count) throw Error(109, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
            var row = table.Columns.Select(c => c.Default).ToArray();
            // A column named twice keeps its last value here, whereas SQL Server refuses such an
            // INSERT.
            for (int i = 0; i < columns.Count; i++)
            {
                int index = IndexOf(table, columns[i]);
                if (table.Columns[index].Identity) throw Error(544, $"Cannot insert explicit value for identity column in table '{table.Name}'.");
                row[index] = ToType(table.Columns[index], values[i]);
            }
            for (int i = 0; i < row.Length; i++)
            {
                Column column = table.Columns[i];
                if (column.Identity) row[i] = LastIdentity = table.NextIdentity++;
                if (column.References == null || row[i] == null) continue;
                Table referenced = GetTable(column.References);
                // The foreign key is checked against the column of the same name in the referenced
                // table; SQL Server checks the referenced columns named by the constraint.
                int key = IndexOf(referenced, column.Name);
                if (!referenced.Rows.Any(r => Equals(r[key], row[i])))
                    throw Error(547, $"The INSERT statement conflicted with the FOREIGN KEY constraint on column '{column.Name}' of table '{table.Name}': {row[i]} is not in '{column.References}'.");
            }
            table.Rows.Add(row);
            undo?.Add(() => table.Rows.Remove(row));
        }

        public long LastIdentity;

        /// <summary>
        /// Runs INSERT ... VALUES, UPDATE ... SET ... WHERE, SELECT ... FROM ... [WHERE] and
        /// SET @X = SCOPE_IDENTITY() statements. Returns, per statement, a result set (columns and
        /// rows) or the count of rows it changed.
        /// </summary>
        public List<object> Execute(string sql, Dictionary<string, object?> args, List<Action>? undo)
        {
            var tokens = Regex.Matches(sql, @"--.*|N?'(?:[^']|'')*'|@@?\w+|[\w.\[\]]+|[<>=]+|\S").Select(m => m.Value).Where(t => !t.StartsWith("--")).ToList();
            var results = new List<object>();
            int i = 0;
            string Next() => i < tokens.Count ? tokens[i++] : throw Error(102, "Incorrect syntax near the end of the statement.");
            bool Is(string word)
            {
                bool found = i < tokens.Count && tokens[i].Equals(word, StringComparison.OrdinalIgnoreCase);
                if (found) i++;
                return found;
            }
            void Expect(string word)
            {
                if (!Is(word)) throw Error(102, $"Incorrect syntax near '{(i < tokens.Count ? tokens[i] : word)}'.");
            }
            List<string> List(Func<string> item)
            {
                var items = new List<string> { item() };
                while (Is(",")) items.Add(item());
                return items;
            }
            object? Value()
            {
                string token = Next();
                if (token.StartsWith("@")) return args.TryGetValue(token, out object? arg) ? arg : throw Error(137, $"Must declare the scalar variable \"{token}\".");
                if (token.EndsWith("'")) return token.Substring(token.IndexOf('\'') + 1, token.Length - token.IndexOf('\'') - 2).Replace("''", "'");
                if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
                // LastIdentity is one field for the whole database, so this gives the newest
                // identity from any table and any connection; SQL Server's SCOPE_IDENTITY() is
                // limited to the current session and scope and returns numeric(38,0) rather than
                // bigint.
                if (token.Equals("SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase)) { Expect("("); Expect(")"); return LastIdentity; }
                if (token == "-") return -(long)Value()!;
                return long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out long number) ? number : throw Error(102, $"Incorrect syntax near '{token}'.");
            }
            // Each condition is read only as column, operator, value, with conditions joined by
            // AND; SQL Server also takes OR, parentheses, IN, LIKE and IS NULL.
            Func<object?[], bool> Where(Table table)
            {
                var conditions = new List<Func<object?[], bool>>();
                if (Is("WHERE"))
                    do
                    {
                        int index = IndexOf(table, Next());
                        string op = Next();
                        object? value = ToType(table.Columns[index], Value());
                        conditions.Add(row =>
                        {
                            if (row[index] == null || value == null) return false;
                            // Text is compared ordinally ignoring case, so 'a' and 'a ' differ
                            // here, while SQL Server compares by the column's collation and
                            // ignores trailing spaces in such comparisons.
                            int compared = row[index] is string text ? string.Compare(text, (string)value, StringComparison.OrdinalIgnoreCase) : ((IComparable)row[index]!).CompareTo(value);
                            return op switch { "=" => compared == 0, ">" => compared > 0, "<" => compared < 0, "<>" => compared != 0, _ => throw Error(102, $"Incorrect syntax near '{op}'.") };
                        });
                    } while (Is("AND"));
                return row => conditions.All(c => c(row));
            }

            while (i < tokens.Count)
            {
                if (Is(";")) continue;
                string verb = Next().ToUpperInvariant();
                if (verb == "INSERT")
                {
                    Is("INTO");
                    Table table = GetTable(Next());
                    Expect("(");
                    var columns = List(Next);
                    Expect(")");
                    Expect("VALUES");
                    Expect("(");
                    var values = new List<object?> { Value() };
                    while (Is(",")) values.Add(Value());
                    Expect(")");
                    Insert(table, columns, values, undo);
                    results.Add(1);
                }
                else if (verb == "UPDATE")
                {
                    Table table = GetTable(Next());
                    Expect("SET");
                    var sets = new List<(int, object?)>();
                    do
                    {
                        int index = IndexOf(table, Next());
                        Expect("=");
                        sets.Add((index, ToType(table.Columns[index], Value())));
                    } while (Is(","));
                    var where = Where(table);
                    int count = 0;
                    foreach (var row in table.Rows.Where(where))
                    {
                        var old = (object?[])row.Clone();
                        undo?.Add(() => old.CopyTo(row, 0));
                        foreach (var (index, value) in sets) row[index] = value;
                        count++;
                    }
                    results.Add(count);
                }
                else if (verb == "SELECT")
                {
                    var names = Is("*") ? null : List(Next);
                    Expect("FROM");
                    Table table = GetTable(Next());
                    var indexes = names?.Select(n => IndexOf(table, n)).ToArray() ?? Enumerable.Range(0, table.Columns.Count).ToArray();
                    // Rows come back in insertion order; SQL Server guarantees no order without
                    // ORDER BY.
                    var rows = table.Rows.Where(Where(table)).Select(r => indexes.Select(x => r[x]).ToArray()).ToList();
                    results.Add((indexes.Select(x => table.Columns[x]).ToArray(), rows));
                }
                else if (verb == "SET" && tokens[i].StartsWith("@"))
                {
                    string name = Next();
                    Expect("=");
                    args[name] = Value();
                }
                else throw Error(102, $"Incorrect syntax near '{verb}'.");
            }
            return results;
        }
    }
}
