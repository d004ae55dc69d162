namespace CleanMaster.Services;

public class DuplicateFileDetectorService
{
}
