// REMPLAÇANT de Windows.Foundation et de Windows.Security.Credentials.UI (WinRT, Windows Hello),
// pour construire et lancer l'appli hors de Windows. Aucun appareil Windows Hello ici :
// CheckAvailabilityAsync répond DeviceNotPresent.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        Exception ErrorCode { get; }
        T GetResults();
    }

    // Une opération déjà terminée : le gestionnaire est appelé dès qu'on le pose
    sealed class Terminee<T> : IAsyncOperation<T>
    {
        readonly T resultat;
        public Terminee(T r) { resultat = r; }
        public Exception ErrorCode { get { return null; } }
        public T GetResults() { return resultat; }
        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return null; }
            set { if (value != null) value(this, AsyncStatus.Completed); }
        }
    }
}

namespace Windows.Security.Credentials.UI
{
    using Windows.Foundation;

    public enum UserConsentVerifierAvailability
    {
        Available, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy
    }

    public enum UserConsentVerificationResult
    {
        Verified, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy, RetriesExhausted, Canceled
    }

    public static class UserConsentVerifier
    {
        public static IAsyncOperation<UserConsentVerifierAvailability> CheckAvailabilityAsync()
        {
            return new Terminee<UserConsentVerifierAvailability>(UserConsentVerifierAvailability.DeviceNotPresent);
        }
    }
}
