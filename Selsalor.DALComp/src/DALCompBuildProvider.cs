using System;
using System.IO;
using System.Web.Compilation;
using Selsalor.DALComp.Compiler;

namespace Selsalor.DALComp
{
    /// <summary>
    /// This build provider handles *.DALComp files and converts them into *.CS file, so that the classes
    /// defined in those text files show up in the includes automagically.
    /// </summary>
    [BuildProviderAppliesTo(BuildProviderAppliesTo.Code)]
    public class DALCompBuildProvider : BuildProvider
    {
        /// <summary>
        /// This method does the builidng of the corresponding *.CS file from a *.DALComp file.
        /// </summary>
        /// <param name="builder">The builder to put the *.CS file in.</param>
        public override void GenerateCode(AssemblyBuilder builder)
        {
            /////////////////////////////////////////////////////////////////////
            // Read the *.DALComp file
            /////////////////////////////////////////////////////////////////////
            string fileContents = String.Empty;
            // OpenReader reads the file through the ASP.NET virtual path this provider was created
            // for, so the whole definition file is loaded before any parsing begins.
            using (TextReader file = OpenReader())
            {
                fileContents = file.ReadToEnd();
                file.Close();
            }

            /////////////////////////////////////////////////////////////////////
            // Tokenize and Parse it
            /////////////////////////////////////////////////////////////////////
            Tokenizer tokenizer = new Tokenizer(fileContents);
            // The parser consumes tokens from this tokenizer, so the tokenizer must be built
            // first.
            Parser parser = new Parser(tokenizer);

            /////////////////////////////////////////////////////////////////////
            // Generate the *.CS file, and add it to the build
            /////////////////////////////////////////////////////////////////////
            CodeGen codeGen = new CodeGen(parser);
            // The unit is registered against this provider, so ASP.NET compiles the generated code
            // into the site's code assembly alongside the other App_Code sources.
            builder.AddCodeCompileUnit(this, codeGen.Generate());
        }
    }
}
