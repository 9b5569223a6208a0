/*
 * Tests the tokenizer and parser on one shared source text. The tokenizer test pulls tokens until
 * EOT and compares them as a single flattened string. The rejection tests show that bad input
 * already throws while the Tokenizer is constructed, with messages prefixed "DALComp input error:
 * ". The parser test checks the tree built from that same source.
 */
using System;
using System.Collections.Generic;
using Selsalor.DALComp.Compiler;
using Xunit;

namespace Selsalor.DALComp.Tests
{
    public class CompilerTests
    {
        /// <summary>
        /// The source covers a doubled quote inside a string, which becomes one quote ("a ""b"""
        /// gives a "b"), and a line comment, which yields no token. It also covers a bracketed
        /// table name, a mapping and two functions, one of them without parameters.
        /// </summary>
        private const string Source =
            "config { Namespace = \"a \"\"b\"\"\" } // comment\n" +
            "dalc Customer [Customers] { mapping { Name => FullName } Find(string name => Name, int id => Id) All() }";

        [Fact]
        public void TokenizerReadsEachKind()
        {
            Tokenizer tokenizer = new Tokenizer(Source);
            List<string> tokens = new List<string>();
            // Tokens with a null Value print only their kind. Note that "=" gives Equal, "=>"
            // gives Assign, and "string" and "int" become Type tokens holding the full .NET type
            // names.
            for (Token token = tokenizer.GetNextToken(); token.Type != TokenKind.EOT; token = tokenizer.GetNextToken())
                tokens.Add(token.Value == null ? token.Type.ToString() : token.Type + ":" + token.Value);

            Assert.Equal(
                "KeywordConfig CurlyBracketOpen Identifier:Namespace Equal String:a \"b\" CurlyBracketClose " +
                "KeywordDALC Identifier:Customer BracketOpen Identifier:Customers BracketClose CurlyBracketOpen " +
                "KeywordMapping CurlyBracketOpen Identifier:Name Assign Identifier:FullName CurlyBracketClose " +
                "Identifier:Find ParenthesisOpen Type:System.String Identifier:name Assign Identifier:Name Comma " +
                "Type:System.Int32 Identifier:id Assign Identifier:Id ParenthesisClose " +
                "Identifier:All ParenthesisOpen ParenthesisClose CurlyBracketClose",
                string.Join(" ", tokens.ToArray()));
        }

        [Theory]
        [InlineData("config { Namespace = \"open\n\" }", "Strings must be ended within the same line")]
        [InlineData("dalc Customer # Customers", "Unrecognized token found")]
        public void TokenizerRejectsInput(string text, string message)
        {
            // Assert.Throws needs exactly System.Exception, not a subclass.
            Exception exc = Assert.Throws<Exception>(() => new Tokenizer(text));
            Assert.Equal("DALComp input error: " + message, exc.Message);
        }

        [Fact]
        public void ParserBuildsTheTree()
        {
            AST dal = new Parser(new Tokenizer(Source)).DAL;

            // Setting and mapping keys are looked up in upper case ("Namespace" as "NAMESPACE",
            // "Name" as "NAME"), while the values keep their case.
            Assert.Equal("a \"b\"", dal.Settings["NAMESPACE"]);
            DALC dalc = Assert.Single(dal.DALCs);
            Assert.Equal("Customer", dalc.Name);
            Assert.Equal("Customers", dalc.Table);
            Assert.Equal("FullName", dalc.Mapping["NAME"]);
            Assert.Equal(2, dalc.Functions.Count);
            Assert.Equal("Find", dalc.Functions[0].Name);
            Parameter id = dalc.Functions[0].Parameters[1];
            Assert.Equal("System.Int32 id Id", id.Type + " " + id.Name + " " + id.Field);
            Assert.Equal("All", dalc.Functions[1].Name);
            Assert.Empty(dalc.Functions[1].Parameters);
        }

        [Fact]
        public void ParserRejectsTokenOutOfPlace()
        {
            // The missing "[" before the table name is reported by naming the expected kind and
            // the kind actually found.
            Exception exc = Assert.Throws<Exception>(() => new Parser(new Tokenizer("dalc Customer Customers]")));
            Assert.Equal("DALComp input error: BracketOpen expected, but Identifier found", exc.Message);
        }
    }
}
