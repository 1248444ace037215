// Stands in for the receiver SDK's rotation flag that comes with the mirrored codec data (011).
public enum MirrorRotateStatus
{
	Portrait
}
