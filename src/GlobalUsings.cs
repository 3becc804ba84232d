global using ServerMode = EcoSpaceGenericx.ServerMode;
