namespace ValdaLia;

// The command byte of an NVDA key, as the Melvofen Helper add-on writes it on the keys pipe. The
// add-on's scripts are Connect 1 to 9, Control, SendClipboard, GetClipboard, Disconnect, Status,
// ListPcs and Show, in that order from 1; 0 and 9 are no command.
internal enum NvdaKeyCommand : byte
{
	ConnectSaved = 1,
	Control = 2,
	SendClipboard = 3,
	GetClipboard = 4,
	Disconnect = 5,
	Status = 6,
	ListSaved = 7,
	Show = 8,
}
