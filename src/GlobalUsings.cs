global using ServerMode = EcoSpaceGenericx.ServerMode;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AppCompleteGeneric.Tests")]
