namespace ValdaLia;

// What can be done with the Melvofen Helper add-on in an NVDA's settings.
internal enum NvdaHelperAction { None, Install, Update, Remove }
