/*
 * Holds a patient's practice wishes, where Unanswered or a null InternetUse means no answer was
 * given.
 */
namespace ANNA;

public enum HealthServiceChoice { Unanswered, InsuredOnly, AdditionalInformation }

public sealed record PracticePreferences(
    HealthServiceChoice Services = HealthServiceChoice.Unanswered,
    bool? InternetUse = null);
