/*
 * Turns a small configuration text into source code for data-access classes. The Tokenizer splits
 * the text into a queue of tokens. The Parser consumes that queue through Expect and builds an AST
 * of settings, table bindings, column mappings and query functions. CodeGen walks the AST, opens a
 * SQL Server connection to read each bound table's schema, and produces a CodeDOM compile unit
 * that can be rendered as C# or VB source. Every stage does its work in its constructor or in one
 * call, and reports input or generation problems as plain exceptions with a "DALComp" prefix.
 */
using System;
using System.IO;
using System.Text;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.CSharp;
using Microsoft.VisualBasic;

namespace Selsalor.DALComp.Compiler
{
    
    #region Tokenizer

    /// <summary>
    /// Converts the whole input into tokens up front, in the constructor, so any lexical error is
    /// thrown while the object is being built. After that, callers only read the queue through
    /// PeekTokenType and GetNextToken.
    /// </summary>
    public class Tokenizer
    {
        /// <summary>
        /// Holds the input plus a trailing "\n", so the one-character look-ahead (text[pos + 1])
        /// after a final symbol still finds a character.
        /// </summary>
        private string text;
        /// <summary>
        /// Filled once by Start and drained by GetNextToken. No tokens are added after
        /// construction.
        /// </summary>
        private Queue<Token> tokens;

        public Tokenizer(string text)
        {
            // A null input becomes empty, so the text is at least the single sentinel newline and
            // yields no tokens. The sentinel also ends a comment or an unterminated string on the
            // last line.
            this.text = (text == null ? string.Empty : text) + "\n";

            // parse tokens from text
            tokens = new Queue<Token>();
            Start();
        }

        private void Start()
        {
            // Single pass with a manual cursor. Cases that consume more than one character advance
            // pos themselves, and the for-increment then steps past the last character they used.
            for (int pos = 0; pos < text.Length; pos++)
                switch (text[pos])
                {
                    case '\n':
                    case '\r':
                    case '\t':
                    case ' ':
                        // skipping non-meaning characters
                        break;

                    // Only "//" line comments are allowed. The skip stops on the newline, which
                    // the loop's pos++ then passes over. A lone '/' aborts.
                    case '/':
                        if (text[pos + 1] == '/')
                            while (text[++pos] != '\n') ;
                        else
                            Abort("Unrecognized token found");
                        break;

                    case '(':
                        tokens.Enqueue(new Token(TokenKind.ParenthesisOpen));
                        break;
                    case ')':
                        tokens.Enqueue(new Token(TokenKind.ParenthesisClose));
                        break;
                    // "=>" becomes Assign, used in mappings and parameters. A single '=' becomes
                    // Equal, used in config blocks.
                    case '=':
                        if (text[pos + 1] == '>')
                        {
                            pos++;
                            tokens.Enqueue(new Token(TokenKind.Assign));
                        }
                        else
                            tokens.Enqueue(new Token(TokenKind.Equal));
                        break;

                    case ',':
                        tokens.Enqueue(new Token(TokenKind.Comma));
                        break;

                    // String literal: a doubled quote inside it stands for one quote character.
                    // For the input "a""b", the first inner quote sees another quote next, pos
                    // moves onto the second one, and a '"' is appended, giving a token of a"b.
                    case '"':
                        StringBuilder sb = new StringBuilder();
                        do
                        {
                            // A string that reaches a line break, including the sentinel newline,
                            // is rejected, so string literals never span lines.
                            if (text[++pos] == '\r' || text[pos] == '\n')
                                Abort("Strings must be ended within the same line");
                            else if (text[pos] == '"')
                                if (text[pos + 1] != '"')
                                {
                                    // This break leaves the do-while, not the switch. The closing
                                    // quote has already been consumed, and the switch's own break
                                    // follows after the loop.
                                    tokens.Enqueue(new Token(TokenKind.String, sb.ToString()));
                                    break;
                                }
                                else
                                    pos++;
                            sb.Append(text[pos]);
                        }
                        while (pos < text.Length);
                        break;

                    case '[':
                        tokens.Enqueue(new Token(TokenKind.BracketOpen));
                        break;
                    case ']':
                        tokens.Enqueue(new Token(TokenKind.BracketClose));
                        break;
                    case '{':
                        tokens.Enqueue(new Token(TokenKind.CurlyBracketOpen));
                        break;
                    case '}':
                        tokens.Enqueue(new Token(TokenKind.CurlyBracketClose));
                        break;
                    // Any other character must start an identifier or a keyword. Digits,
                    // underscores and other symbols cannot start a token.
                    default:
                        if (!char.IsLetter(text[pos]))
                            Abort("Unrecognized token found");
                        else
                        {
                            // Reads letters and digits as far as they go. The look-ahead stops at
                            // the sentinel newline at the latest.
                            StringBuilder identifier = new StringBuilder(text[pos].ToString());
                            while (char.IsLetterOrDigit(text[pos + 1]))
                                identifier.Append(text[++pos]);
                            // Keywords are matched case-insensitively, so "dalc", "Dalc" and
                            // "DALC" are all the same. INT and STRING become Type tokens that
                            // carry the full CLR type name. Other words keep their original
                            // spelling as identifiers.
                            switch (identifier.ToString().ToUpper())
                            {
                                case "CONFIG":
                                    tokens.Enqueue(new Token(TokenKind.KeywordConfig));
                                    break;
                                case "DALC":
                                    tokens.Enqueue(new Token(TokenKind.KeywordDALC));
                                    break;
                                case "MAPPING":
                                    tokens.Enqueue(new Token(TokenKind.KeywordMapping));
                                    break;
                                case "INT":
                                    tokens.Enqueue(new Token(TokenKind.Type, "System.Int32"));
                                    break;
                                case "STRING":
                                    tokens.Enqueue(new Token(TokenKind.Type, "System.String"));
                                    break;
                                default:
                                    tokens.Enqueue(new Token(TokenKind.Identifier, identifier.ToString()));
                                    break;
                            }
                        }
                        break;
                }
        }

        /// <summary>
        /// Looks at the next token without removing it. An empty queue reports EOT instead of
        /// throwing.
        /// </summary>
        public TokenKind PeekTokenType()
        {
            return tokens.Count > 0 ? tokens.Peek().Type : TokenKind.EOT;
        }

        /// <summary>
        /// Past the end, this returns a new EOT token each time. That lets Parser.Expect report
        /// "EOT found" instead of the queue throwing on an empty dequeue.
        /// </summary>
        public Token GetNextToken()
        {
            return tokens.Count > 0 ? tokens.Dequeue() : new Token(TokenKind.EOT);
        }

        /// <summary>
        /// Every lexical error is raised as a plain Exception with the "DALComp input error:"
        /// prefix. The Parser uses the same prefix for its own errors.
        /// </summary>
        private void Abort(string message)
        {
            throw new Exception(string.Format("DALComp input error: {0}", message));
        }
    }

    #region Token

    /// <summary>
    /// Token categories shared by the Tokenizer and the Parser. EOT is never queued; it is only
    /// produced when the queue is empty.
    /// </summary>
    public enum TokenKind
    {
        EOT,
        ParenthesisOpen,
        ParenthesisClose,
        Assign,
        Equal,
        Comma,
        String,
        BracketOpen,
        BracketClose,
        CurlyBracketOpen,
        CurlyBracketClose,
        KeywordConfig,
        KeywordDALC,
        KeywordMapping,
        Type,
        Identifier
    }

    public class Token
    {
        public TokenKind Type;
        /// <summary>
        /// Null for punctuation and keyword tokens. It holds the text for String and Identifier
        /// tokens and the CLR type name for Type tokens.
        /// </summary>
        public string Value;

        public Token(TokenKind type)
        {
            Type = type;
            Value = null;
        }

        public Token(TokenKind type, string value)
        {
            Type = type;
            Value = value;
        }
    }

    #endregion

    #endregion

    #region Parser

    /// <summary>
    /// Recursive-descent parser over the Tokenizer's queue. Parsing runs fully inside the
    /// constructor, and the finished tree is then read through the DAL property. Grammar: a
    /// sequence of "config { Name = "value" ... }" blocks and "DALC Name [Table] { mapping { Column
    /// =&gt; Property ... } Func(int a =&gt; Column, ...) ... }" blocks.
    /// </summary>
    public class Parser
    {
        private Tokenizer tokenizer;
        private AST dal;

        /// <summary>
        /// Takes a tokenizer that has already tokenized its input. Any syntax error is thrown from
        /// this constructor, and no partial AST is returned.
        /// </summary>
        public Parser(Tokenizer tokenizer)
        {
            this.tokenizer = tokenizer;

            // parse the abstract syntax tree from the tokens
            dal = new AST();
            Start();
        }

        public AST DAL
        {
            get { return dal; }
        }

        /// <summary>
        /// At the top level, a config keyword starts a settings block. Anything else is treated as
        /// the start of a DALC block, so a stray token fails in ParseDALC's first Expect.
        /// </summary>
        private void Start()
        {
            while (tokenizer.PeekTokenType() != TokenKind.EOT)
                if (tokenizer.PeekTokenType() == TokenKind.KeywordConfig)
                    ParseAssignments(TokenKind.KeywordConfig, TokenKind.Equal, TokenKind.String, dal.Settings);
                else
                    ParseDALC();
        }

        // config { name = "value" } and mapping { column => property }: names upper-cased
        private void ParseAssignments(TokenKind keyword, TokenKind assign, TokenKind value, Dictionary<string, string> assignments)
        {
            Expect(keyword);
            Expect(TokenKind.CurlyBracketOpen);
            while (tokenizer.PeekTokenType() != TokenKind.CurlyBracketClose)
            {
                string name = Expect(TokenKind.Identifier).Value;
                Expect(assign);
                // A repeated name overwrites the earlier value, and names that differ only in case
                // collide. A missing closing brace does not loop forever, because at EOT the
                // Expect(Identifier) throws.
                assignments[name.ToUpper()] = Expect(value).Value;
            }
            Expect(TokenKind.CurlyBracketClose);
        }

        /// <summary>
        /// The identifier inside the square brackets is the table name that CodeGen later puts into
        /// its SQL text. Several mapping blocks in one DALC merge into the same dictionary.
        /// </summary>
        private void ParseDALC()
        {
            DALC dalc = new DALC();
            Expect(TokenKind.KeywordDALC);
            dalc.Name = Expect(TokenKind.Identifier).Value;
            Expect(TokenKind.BracketOpen);
            dalc.Table = Expect(TokenKind.Identifier).Value;
            Expect(TokenKind.BracketClose);
            Expect(TokenKind.CurlyBracketOpen);
            // Inside the braces, a mapping keyword starts a mapping block. Every other token must
            // begin a function declaration.
            while (tokenizer.PeekTokenType() != TokenKind.CurlyBracketClose)
                if (tokenizer.PeekTokenType() == TokenKind.KeywordMapping)
                    ParseAssignments(TokenKind.KeywordMapping, TokenKind.Assign, TokenKind.Identifier, dalc.Mapping);
                else
                    ParseFunction(dalc);
            Expect(TokenKind.CurlyBracketClose);
            dal.DALCs.Add(dalc);
        }

        /// <summary>
        /// Parses "Name(...)" with zero or more comma-separated parameters. A trailing comma fails,
        /// because ParseParameter then expects a Type token.
        /// </summary>
        private void ParseFunction(DALC dalc)
        {
            Function function = new Function();
            function.Name = Expect(TokenKind.Identifier).Value;
            Expect(TokenKind.ParenthesisOpen);
            // An empty list "()" is allowed. Otherwise the first parameter is read, and each comma
            // introduces one more.
            if (tokenizer.PeekTokenType() != TokenKind.ParenthesisClose)
            {
                ParseParameter(function);
                while (tokenizer.PeekTokenType() == TokenKind.Comma)
                {
                    tokenizer.GetNextToken();
                    ParseParameter(function);
                }
            }
            Expect(TokenKind.ParenthesisClose);
            dalc.Functions.Add(function);
        }

        /// <summary>
        /// Parameter syntax is "int name =&gt; Column" or "string name =&gt; Column". Only the INT
        /// and STRING keywords produce the Type token required here.
        /// </summary>
        private void ParseParameter(Function function)
        {
            Parameter parameter = new Parameter();
            parameter.Type = Expect(TokenKind.Type).Value;
            parameter.Name = Expect(TokenKind.Identifier).Value;
            Expect(TokenKind.Assign);
            parameter.Field = Expect(TokenKind.Identifier).Value;
            function.Parameters.Add(parameter);
        }

        /// <summary>
        /// Consumes the next token whether or not it matches. On a mismatch it throws with the
        /// expected and actual kinds, so the first error ends parsing.
        /// </summary>
        private Token Expect(TokenKind kind)
        {
            Token token = tokenizer.GetNextToken();
            if (token.Type != kind)
                throw new Exception(string.Format("DALComp input error: {0} expected, but {1} found", kind, token.Type));
            return token;
        }
    }

    #region AST

    /// <summary>
    /// Root of the parsed tree, filled by the Parser and read by CodeGen.
    /// </summary>
    public class AST
    {
        /// <summary>
        /// Keys are upper-cased setting names. CodeGen reads CONNECTIONSTRING and NAMESPACE and
        /// fails if either is missing.
        /// </summary>
        public Dictionary<string, string> Settings = new Dictionary<string, string>();
        public List<DALC> DALCs = new List<DALC>();
    }

    public class DALC
    {
        public string Name;
        public string Table;
        /// <summary>
        /// Maps an upper-cased column name to the property name to generate. Columns without an
        /// entry keep their database name.
        /// </summary>
        public Dictionary<string, string> Mapping = new Dictionary<string, string>();
        public List<Function> Functions = new List<Function>();
    }

    public class Function
    {
        public string Name;
        public List<Parameter> Parameters = new List<Parameter>();
    }

    public class Parameter
    {
        /// <summary>
        /// Holds a CLR type name such as "System.Int32", taken from the Type token.
        /// </summary>
        public string Type;
        public string Name;
        /// <summary>
        /// The column name compared in the generated WHERE clause. Name is the method argument the
        /// value comes from.
        /// </summary>
        public string Field;
    }

    #endregion

    #endregion

    #region Code Generation

    /// <summary>
    /// Turns an AST into a CodeDOM compile unit. Each Generate call connects to the configured
    /// database to read table schemas, so building source needs a reachable server.
    /// </summary>
    public class CodeGen
    {
        private AST dal;

        public CodeGen(AST dal)
        {
            this.dal = dal;
        }
        
        /// <summary>
        /// Uses the tree the parser has already built.
        /// </summary>
        public CodeGen(Parser parser)
        {
            this.dal = parser.DAL;
        }

        public string GenerateSourceCodeCSharp()
        {
            return GenerateSourceCode(new CSharpCodeProvider());
        }

        public string GenerateSourceCodeVB()
        {
            return GenerateSourceCode(new VBCodeProvider());
        }

        /// <summary>
        /// Renders the compile unit with the given provider. Generate runs again on every call, so
        /// each rendering reconnects to the database.
        /// </summary>
        public string GenerateSourceCode(CodeDomProvider codeProvider)
        {
            StringWriter stringWriter = new StringWriter();
            codeProvider.GenerateCodeFromCompileUnit(Generate(), stringWriter, new CodeGeneratorOptions());
            string result = stringWriter.ToString();
            stringWriter.Close();
            return result;
        }

        /// <summary>
        /// For each DALC, this emits one class. The class gets a public constructor, a backing
        /// field and property for every column, a static SelectData(sql) that runs any query and
        /// maps the rows, and one static method per declared function that builds a SELECT and
        /// delegates to SelectData. The connection string is embedded as a literal in the generated
        /// code.
        /// </summary>
        public CodeCompileUnit Generate()
        {
            CodeCompileUnit compileUnit = new CodeCompileUnit();
            SqlConnection conn = null;

            try
            {
                // evaluate connection string
                string connString = dal.Settings["CONNECTIONSTRING"].Replace("|BaseDirectory|", Directory.GetCurrentDirectory());
                
                // create namespace (aka code file)
                CodeNamespace space = new CodeNamespace(dal.Settings["NAMESPACE"]);
                compileUnit.Namespaces.Add(space);

                // add default using/imports's
                space.Imports.Add(new CodeNamespaceImport("System"));
                space.Imports.Add(new CodeNamespaceImport("System.Collections.Generic"));
                space.Imports.Add(new CodeNamespaceImport("System.Data"));
                space.Imports.Add(new CodeNamespaceImport("System.Data.SqlClient"));

                // initialize connection to the database
                conn = new SqlConnection(connString);
                // The connection is only needed to read table schemas at generation time. The
                // generated code opens its own connection.
                conn.Open();

                // build DTO and DALC classes from DAL config
                foreach (DALC dalc in dal.DALCs)
                {
                    // initialize custom code data type
                    CodeTypeDeclaration type = new CodeTypeDeclaration(dalc.Name); 
                    space.Types.Add(type);

                    // just create the default constructor, nothing special stuff to be here 
                    CodeConstructor constructor = new CodeConstructor();
                    constructor.Attributes = MemberAttributes.Public; // declare this constructor as public one
                    type.Members.Add(constructor);

                    // fill database schema for the table to be exposed
                    DataSet ds = new DataSet();
                    // FillSchema only retrieves column metadata, not rows. The table name is put
                    // into the SQL text exactly as written in the input.
                    SqlDataAdapter da = new SqlDataAdapter(string.Format("SELECT * FROM {0}", dalc.Table), conn);
                    da.FillSchema(ds, SchemaType.Mapped, dalc.Table);

                    // parse all columns in the returned dataset
                    foreach (DataColumn column in ds.Tables[0].Columns)
                    {
                        string origFieldName = column.ColumnName;
                        // Mapping keys were upper-cased by the parser, so the lookup upper-cases
                        // the column name too. For example, a column "cust_id" matches a mapping
                        // written as CUST_ID or cust_id.
                        string fieldName = dalc.Mapping.ContainsKey(origFieldName.ToUpper()) ? dalc.Mapping[origFieldName.ToUpper()] : origFieldName;

                        // create a private field to store the underlying value
                        CodeMemberField field = new CodeMemberField();
                        // Each backing field is the property name with a leading underscore, for
                        // example "_Id" behind the property "Id".
                        field.Name = string.Format("_{0}", fieldName);
                        // Value-type columns become nullable, so a database NULL can be stored.
                        field.Type = GenerateFieldTypeReference(column.DataType);
                        type.Members.Add(field);

                        // create a field that represents the actual column in the DTO
                        CodeMemberProperty dtoField = new CodeMemberProperty();
                        dtoField.Name = fieldName;
                        dtoField.Type = GenerateFieldTypeReference(column.DataType);
                        dtoField.Attributes = MemberAttributes.Public; // declare this member as public
                        // The getter returns the backing field and the setter assigns value to it,
                        // giving a plain get/set property.
                        dtoField.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), field.Name)));
                        dtoField.SetStatements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), field.Name), new CodePropertySetValueReferenceExpression()));
                        type.Members.Add(dtoField);
                    }

                    // create custom static method
                    CodeMemberMethod selectMethod = new CodeMemberMethod();
                    // This fixed name is also what every generated custom function calls.
                    selectMethod.Name = "SelectData";
                    selectMethod.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                    // The return type is List<T> of the generated class. It resolves through the
                    // System.Collections.Generic import added above.
                    selectMethod.ReturnType = GenerateGenericListTypeReference(type.Name);
                    selectMethod.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "sql"));

                    // declare the result variable
                    selectMethod.Statements.Add(new CodeVariableDeclarationStatement(GenerateGenericListTypeReference(type.Name), "result"));
                    // The result list starts empty, so a query with no rows returns an empty list,
                    // not null.
                    selectMethod.Statements.Add(
                        new CodeAssignStatement(
                            new CodeFieldReferenceExpression(null, "result"),
                            new CodeObjectCreateExpression(GenerateGenericListTypeReference(type.Name))));

                    // declare the connection member
                    selectMethod.Statements.Add(new CodeVariableDeclarationStatement(typeof(SqlConnection), "connection"));

                    // declare the command
                    selectMethod.Statements.Add(new CodeVariableDeclarationStatement(typeof(SqlCommand), "command"));

                    // declare the datareader member
                    selectMethod.Statements.Add(new CodeVariableDeclarationStatement(typeof(SqlDataReader), "reader", new CodePrimitiveExpression(null)));

                    // write the code to open connection
                    selectMethod.Statements.Add(
                        new CodeAssignStatement(
                            new CodeVariableReferenceExpression("connection"),
                            new CodeObjectCreateExpression(typeof(SqlConnection),
                                new CodePrimitiveExpression(connString))));

                    // the query runs in a try block whose finally closes the sql resources, also on errors
                    CodeTryCatchFinallyStatement tryStatement = new CodeTryCatchFinallyStatement();
                    // The open, the command and the read loop all sit inside the try, so the
                    // finally runs even when Open fails.
                    selectMethod.Statements.Add(tryStatement);
                    tryStatement.TryStatements.Add(
                        new CodeMethodInvokeExpression(
                            new CodeMethodReferenceExpression(
                                new CodeVariableReferenceExpression("connection"),
                                "Open")));

                    // write the code to create the command object and assign the tablename/sql to the underlying sql property
                    tryStatement.TryStatements.Add(
                        new CodeAssignStatement(
                            new CodeFieldReferenceExpression(null, "command"),
                            new CodeObjectCreateExpression(typeof(SqlCommand),
                                new CodeVariableReferenceExpression("sql"),
                                new CodeVariableReferenceExpression("connection"))));

                    // The reader was declared as null, so the finally block can test whether
                    // ExecuteReader was ever reached before closing it.
                    tryStatement.TryStatements.Add(
                        new CodeAssignStatement(
                            new CodeVariableReferenceExpression("reader"),
                            new CodeMethodInvokeExpression(
                                new CodeMethodReferenceExpression(
                                    new CodeVariableReferenceExpression("command"),
                                    "ExecuteReader")
                            )
                        )
                    );

                    // create the loop body
                    CodeStatementCollection loopBody = new CodeStatementCollection();
                    // One new instance is created and filled per row read.
                    loopBody.Add(new CodeVariableDeclarationStatement(type.Name, "o"));
                    loopBody.Add(new CodeAssignStatement(new CodeVariableReferenceExpression("o"), new CodeObjectCreateExpression(type.Name)));

                    // add all field assignment to the function
                    foreach (DataColumn column in ds.Tables[0].Columns)
                    {
                        string origFieldName = column.ColumnName;
                        // Same mapping rule as for the properties. The reader is indexed by the
                        // original column name, and the value is stored under the mapped property
                        // name.
                        string fieldName = dalc.Mapping.ContainsKey(origFieldName.ToUpper()) ? dalc.Mapping[origFieldName.ToUpper()] : origFieldName;

                        // Generates: if (Convert.IsDBNull(reader["col"])) o.Prop = null; else
                        // o.Prop = (T)reader["col"]. T is the same nullable or reference type as
                        // the property, so a NULL becomes null instead of a failed cast.
                        loopBody.Add(new CodeConditionStatement(
                            new CodeMethodInvokeExpression(
                                new CodeMethodReferenceExpression(new CodeSnippetExpression("Convert"), "IsDBNull"),
                                    new CodeArrayIndexerExpression(new CodeVariableReferenceExpression("reader"),
                                        new CodePrimitiveExpression(origFieldName)
                                    )
                            ),
                            new CodeStatement[] { new CodeAssignStatement(
                                       new CodeFieldReferenceExpression(
                                       new CodeVariableReferenceExpression("o"),
                                       fieldName
                                       ),
                                       new CodePrimitiveExpression(null)
                                )
                            },
                            new CodeStatement[] { new CodeAssignStatement(
                                        new CodeFieldReferenceExpression(
                                           new CodeVariableReferenceExpression("o"),
                                           fieldName
                                       ),
                                       new CodeCastExpression(
                                           GenerateFieldTypeReference(column.DataType),
                                           new CodeArrayIndexerExpression(new CodeVariableReferenceExpression("reader"),
                                               new CodePrimitiveExpression(origFieldName)
                                            )
                                        )
                                    )
                                })
                            );
                    }

                    // add the assignment to the result collection
                    loopBody.Add(new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeVariableReferenceExpression("result"), "Add"), 
                        (new CodeVariableReferenceExpression("o"))));

                    // CodeIterationStatement takes an array, so the collected loop statements are
                    // copied into one.
                    CodeStatement[] loopStatements = new CodeStatement[loopBody.Count];
                    loopBody.CopyTo(loopStatements, 0);


                    // print the while loop and evaluate the reader
                    tryStatement.TryStatements.Add(new CodeIterationStatement(
                        new CodeSnippetStatement(), new CodeMethodInvokeExpression(
                            new CodeMethodReferenceExpression(new CodeVariableReferenceExpression("reader"), "Read")),
                        new CodeSnippetStatement(),
                        loopStatements));

                    // write the code to close the sql resources
                    tryStatement.FinallyStatements.Add(new CodeConditionStatement(
                        new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression("reader"), CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null)),
                        new CodeExpressionStatement(
                        new CodeMethodInvokeExpression(
                            new CodeMethodReferenceExpression(
                                new CodeVariableReferenceExpression("reader"),
                                "Close")))));
                    // The connection is closed unconditionally. It was assigned before the try, so
                    // it is never null here.
                    tryStatement.FinallyStatements.Add(
                      new CodeMethodInvokeExpression(
                          new CodeMethodReferenceExpression(
                              new CodeVariableReferenceExpression("connection"),
                              "Close")));

                    // The return sits after the try/finally, so the resources are closed before
                    // the list is handed back.
                    selectMethod.Statements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(null, "result")));
                    type.Members.Add(selectMethod);

                    // custom operations
                    foreach (Function fnc in dalc.Functions)
                    {
                        // create function declaration statement
                        CodeMemberMethod funcMethod = new CodeMemberMethod();
                        funcMethod.Name = fnc.Name;
                        funcMethod.Attributes = MemberAttributes.Static | MemberAttributes.Public;
                        // Every custom function returns the same list type as SelectData, because
                        // it delegates to it.
                        funcMethod.ReturnType = GenerateGenericListTypeReference(type.Name);

                        // declare the internalSql variable
                        funcMethod.Statements.Add(new CodeVariableDeclarationStatement(typeof(string), "internalSql"));

                        // build the sql condition with String.Format
                        StringBuilder sqlWhereClause = new StringBuilder();
                        // Every function selects all columns of the DALC's table and narrows the
                        // rows only through the WHERE clause below.
                        sqlWhereClause.AppendFormat("SELECT * FROM {0}", dalc.Table);
                        if (fnc.Parameters.Count > 0)
                        {
                            sqlWhereClause.Append(" WHERE ");

                            // i numbers the locals p1, p2, ... while i - 1 gives the matching
                            // String.Format index {0}, {1}, ...
                            int i = 1;
                            CodeExpressionCollection cec = new CodeExpressionCollection();
                            foreach (Parameter param in fnc.Parameters)
                            {
                                string pName = string.Format("p{0}", i);
                                funcMethod.Parameters.Add(new CodeParameterDeclarationExpression(param.Type, param.Name));
                                // Each argument is first copied into its own local pN, which is
                                // what the format call receives.
                                funcMethod.Statements.Add(new CodeVariableDeclarationStatement(param.Type, pName));

                                // For a string argument, null becomes "-", and otherwise every
                                // single quote is doubled. For example, O'Neil becomes O''Neil
                                // inside the quoted SQL literal. Int arguments are copied
                                // unchanged.
                                if (param.Type == "System.String")
                                    funcMethod.Statements.Add(
                                        new CodeConditionStatement(
                                            new CodeBinaryOperatorExpression(
                                                new CodeVariableReferenceExpression(param.Name),
                                                CodeBinaryOperatorType.ValueEquality,
                                                new CodePrimitiveExpression()
                                            ),
                                            new CodeStatement[] { new CodeAssignStatement(new CodeVariableReferenceExpression(pName), new CodePrimitiveExpression("-")) },
                                            new CodeStatement[] { new CodeAssignStatement(new CodeVariableReferenceExpression(pName),
                                                new CodeMethodInvokeExpression(
                                                    new CodeMethodReferenceExpression(
                                                        new CodeVariableReferenceExpression(param.Name),           
                                                        "Replace"), 
                                                    new CodePrimitiveExpression("'"), new CodePrimitiveExpression("''")
                                                ))
                                            }
                                            )
                                        );
                                else
                                    funcMethod.Statements.Add(new CodeAssignStatement(new CodeVariableReferenceExpression(pName), new CodeVariableReferenceExpression(param.Name)));

                                // The tripled braces produce a literal placeholder. For the field
                                // Id and i = 1, this appends "Id='{0}' AND ".
                                sqlWhereClause.AppendFormat("{0}='{{{1}}}' AND ", param.Field, i - 1);
                               
                                cec.Add(new CodeVariableReferenceExpression(pName));

                                i++;
                            }
                            // TrimEnd removes trailing characters from the set {' ', 'A', 'N',
                            // 'D'} and stops at the closing quote. So "… WHERE Id='{0}' AND
                            // Name='{1}' AND " ends as "… WHERE Id='{0}' AND Name='{1}'". The
                            // format string is inserted as the first argument, ahead of p1..pN.
                            cec.Insert(0, new CodePrimitiveExpression(sqlWhereClause.ToString().TrimEnd(" AND ".ToCharArray())));

                            CodeExpression[] cecr = new CodeExpression[cec.Count];
                            cec.CopyTo(cecr, 0);
                            // Emits internalSql = String.Format(format, p1, ..., pN), so the
                            // argument values are substituted into the query when the generated
                            // method runs.
                            funcMethod.Statements.Add(new CodeAssignStatement(new CodeVariableReferenceExpression("internalSql"),
                                new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeSnippetExpression("String"), "Format"), cecr)));
                        }
                        else
                            funcMethod.Statements.Add(new CodeAssignStatement(new CodeVariableReferenceExpression("internalSql"), new CodePrimitiveExpression(sqlWhereClause.ToString())));

                        // call querying function
                        funcMethod.Statements.Add(new CodeMethodReturnStatement(
                            new CodeMethodInvokeExpression(
                                new CodeMethodReferenceExpression(null, "SelectData"),
                                    new CodeVariableReferenceExpression("internalSql"))));

                        // declare function
                        type.Members.Add(funcMethod);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure, such as a missing setting, a database error or an unknown table,
                // reaches the caller as a plain Exception whose message carries the original
                // message behind the code-generation prefix.
                throw new Exception(string.Format("DALComp code generation error: {0}", exc.Message));
            }
            finally
            {
                // close SQL connection, also when generation fails
                if (conn != null)
                    conn.Dispose();
            }

            // Only reached when generation succeeds, and the schema connection has already been
            // released by then.
            return compileUnit;
        }
        

        /// <summary>
        /// For example, an int column becomes System.Nullable&lt;System.Int32&gt;, while a string
        /// column stays System.String, since reference types can already hold null.
        /// </summary>
        private CodeTypeReference GenerateFieldTypeReference(Type columnType)
        {
            // value types become nullable to hold database nulls
            return columnType.IsValueType
                ? new CodeTypeReference(typeof(Nullable<>).MakeGenericType(new Type[] { columnType }))
                : new CodeTypeReference(columnType);
        }
        
        private CodeTypeReference GenerateGenericListTypeReference(string className)
        {
            // Uses the unqualified name "List". It relies on the System.Collections.Generic import
            // that Generate adds to the namespace.
            return new CodeTypeReference("List", new CodeTypeReference[] { new CodeTypeReference(className) });
        }
    }

    #endregion
}
