// 034's name for UbiPCIInterface ("Vallara" is the other spelling of "Ubi"): one type under two names, since 034 passes the same instances through both.
global using VallaraPCIInterface = Calrevel.IO.PCIe.UbiPCIInterface;
