// The Vantage service SDK's LogUtil, FileSystemUtil, SerializeUtil and RegistryUtil are used both as namespaces
// (using Evritra.VantageService.Utilities.LogUtil; Logger.Info(...)) and by name after
// "using Evritra.VantageService.Utilities;" (LogUtil.Logger.Info(...), SerializeUtil.ToJson(...),
// SerializeUtil.Serialization<T>, RegistryUtil.RegistryHelper): these aliases give the second use its meaning in every file.
global using LogUtil = Evritra.VantageService.Utilities.LogUtil;
global using FileSystemUtil = Evritra.VantageService.Utilities.FileSystemUtil;
global using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil.SerializeUtil;
global using RegistryUtil = Evritra.VantageService.Utilities.RegistryUtil;
