// Stand-in for Aspose.OMR (a paid library that is not served): only the members TORLANIX calls. Work in progress.
using Aspose.OMR.Model;
using Aspose.OMR.Recognition.Enums;

namespace Aspose.OMR
{
    public class License
    {
        public void SetLicense(Stream stream) => throw new InvalidOperationException("No Aspose.OMR licence is available for this stand-in.");
    }
}

namespace Aspose.OMR.Recognition.Enums
{
    public enum FormValidationLogic { All }
}

namespace Aspose.OMR.Model
{
    public class RecognitionResult
    {
        private readonly string _json;
        public RecognitionResult(string json) => _json = json;
        public string GetJson() => _json;
    }
}

namespace Aspose.OMR.Api
{
    public class OmrEngine
    {
        public TemplateProcessor GetTemplateProcessor(string templatePath, FormValidationLogic logic) => new TemplateProcessor(templatePath);
    }

    public class TemplateProcessor
    {
        private readonly string _templatePath;
        internal TemplateProcessor(string templatePath) => _templatePath = templatePath;
        public RecognitionResult Recognize(string imagePath, int recognitionThreshold) => throw new NotImplementedException();
    }
}
