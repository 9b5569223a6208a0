/*
 * Reads the DAL source in Data\Sample.dal, passes it through a tokenizer, parser and code
 * generator chained in that order, and writes C# and VB translations beside it, with paths
 * relative to the working directory.
 */
using System;
using Selsalor.DALComp.Compiler;
using System.IO;

namespace Selsalor.DALComp
{
	class Program
	{
		static void Main(string[] args)
		{
			string	source = string.Empty;
			using(StreamReader	sr = new StreamReader(@"Data\Sample.dal"))
			{
				source = sr.ReadToEnd();
				sr.Close();
			}

			// Each stage is built on the one before it.
			Tokenizer	tokenizer = new Tokenizer(source);
			Parser		parser = new Parser(tokenizer);
			CodeGen		codegen = new CodeGen(parser);
			Console.Write("Generate source code for C#... ");
			using(StreamWriter	sw = new StreamWriter(@"Data\Sample.dal.cs"))
			{
				sw.WriteLine(codegen.GenerateSourceCodeCSharp());
				sw.Close();
			}
			Console.WriteLine("Ok");
			Console.Write("Generate source code for VB... ");
			// The same generator instance also produces the VB output.
			using(StreamWriter	sw = new StreamWriter(@"Data\Sample.dal.vb"))
			{
				sw.WriteLine(codegen.GenerateSourceCodeVB());
				sw.Close();
			}
			Console.WriteLine("Ok");
		}
	}
}
