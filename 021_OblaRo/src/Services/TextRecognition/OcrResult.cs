using OblaRo.Media;

namespace OblaRo.Services.TextRecognition;
