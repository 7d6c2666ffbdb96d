// The test project has no implicit xunit using; DataRootCollection.cs needs one to compile.
global using Xunit;
