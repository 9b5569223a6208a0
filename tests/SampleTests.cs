/*
 * Runs end-to-end tests over Data/Sample.dal, which is read from beside the test assembly. The
 * first test runs the console tool in a fresh temporary folder and checks its output and both
 * generated files. The second generates C# in-process, compiles it in memory with CodeDOM and
 * calls the generated static methods by reflection against live data. The third shows that code
 * generation itself contacts the database, so a missing table or an unreachable server makes it
 * throw.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;
using Selsalor.DALComp.Compiler;
using Xunit;

// Mono's test host once crashed in CI while both test classes ran at once; they run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selsalor.DALComp.Tests
{
    // These need the SQL Server stand-in (stubs/SqlServer) serving Data/Sample.sql; the README's test command starts it.
    public class SampleTests
    {
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Read once, when the class is first used, so Data/Sample.dal must be copied into the test
        /// output folder.
        /// </summary>
        private static readonly string Sample = File.ReadAllText(Path.Combine(Here, "Data/Sample.dal"));

        [Fact]
        public void ConsoleToolWritesBothLanguages()
        {
            // A GUID-named folder keeps runs apart. The tool gets no arguments, so the test relies
            // on it finding Data/Sample.dal from its working directory and writing its outputs
            // next to it.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "Data"));
            File.WriteAllText(Path.Combine(folder, "Data/Sample.dal"), Sample);

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "DALComp.exe") + "\"");
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // MONO_IOMAP=all lets Mono tolerate mismatches in path case and separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process tool = Process.Start(start))
            {
                // Reading all output before WaitForExit avoids a deadlock if the pipe buffer
                // fills.
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                Assert.Equal("Generate source code for C#... Ok\nGenerate source code for VB... Ok\n", output);
            }
            string cs = File.ReadAllText(Path.Combine(folder, "Data/Sample.dal.cs"));
            string vb = File.ReadAllText(Path.Combine(folder, "Data/Sample.dal.vb"));
            Assert.Contains("public class Order", cs);
            Assert.Contains("public static List<Order> ByProduct(string product, int customer)", cs);
            Assert.Contains("Public Class Customer", vb);
            Assert.Contains("Public Shared Function All() As List(Of Customer)", vb);
        }

        [Fact]
        public void GeneratedClassesQueryTheDatabase()
        {
            string source = new CodeGen(new Parser(new Tokenizer(Sample))).GenerateSourceCodeCSharp();
            // The generated code has to compile against only these references plus mscorlib.
            CompilerParameters options = new CompilerParameters(new string[] { "System.dll", "System.Data.dll" });
            options.GenerateInMemory = true;
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.Empty(compiled.Errors);
            Type customer = compiled.CompiledAssembly.GetType("Selsalor.DALComp.Sample.Customer");
            Type order = compiled.CompiledAssembly.GetType("Selsalor.DALComp.Sample.Order");

            // Expects two customers from the sample data in this order. A database NULL in City
            // has to come back as a null property.
            IList customers = (IList)customer.GetMethod("All").Invoke(null, null);
            Assert.Equal(2, customers.Count);
            Assert.Equal("Ann Lee", customer.GetProperty("FullName").GetValue(customers[0], null));
            Assert.Null(customer.GetProperty("City").GetValue(customers[1], null));

            MethodInfo byProduct = order.GetMethod("ByProduct");
            // The product name contains an apostrophe, which must reach the query intact and match
            // exactly one order, Id 3. A null product matches nothing and gives an empty list.
            IList orders = (IList)byProduct.Invoke(null, new object[] { "Shepherd's Pie", 2 });
            Assert.Equal(3, order.GetProperty("Id").GetValue(Assert.Single(orders), null));
            Assert.Empty((IList)byProduct.Invoke(null, new object[] { null, 1 }));
        }

        [Theory]
        [InlineData("Data Source=127.0.0.1", "[Nowhere]", "no such table: Nowhere")]
        [InlineData("Data Source=127.0.0.1,1;Connect Timeout=3", "[Customers]", "Snix_Connect")]
        public void GenerationFailsWithoutTableOrServer(string connection, string table, string reason)
        {
            string text = "config { ConnectionString = \"" + connection + ";User ID=sa;Password=sample\" Namespace = \"N\" } dalc C " + table + " { }";
            Exception exc = Assert.Throws<Exception>(() => new CodeGen(new Parser(new Tokenizer(text))).Generate());
            Assert.StartsWith("DALComp code generation error: ", exc.Message);
            Assert.Contains(reason, exc.Message);
        }
    }
}
