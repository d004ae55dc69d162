namespace CleanMaster.Services;

public class LargeFileScannerService
{
}
