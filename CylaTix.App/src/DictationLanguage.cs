/*
 * The dictation languages; SpecFor gives Chinese the SenseVoice model and English the Parakeet
 * transducer.
 */
namespace CylaTix.App;

public enum DictationLanguage { English, Chinese }
