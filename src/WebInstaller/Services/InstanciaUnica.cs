using System;
using System.Threading;

namespace ZalbeVik.WebInstaller.Services
{
    /// <summary>
    /// garante um instalador por vez: um mutex nomeado, mantido enquanto o instalador roda.
    /// </summary>
    public sealed class InstanciaUnica : IDisposable
    {
        private const string NomeDoMutex = @"Local\ZalbeVik.WebInstaller";

        private readonly Mutex _mutex;

        private InstanciaUnica(Mutex mutex)
        {
            _mutex = mutex;
        }

        /// <summary>a instancia que segura o mutex, ou null quando outra ja o segura.</summary>
        public static InstanciaUnica Obter()
        {
            bool criado;
            Mutex mutex = new Mutex(true, NomeDoMutex, out criado);
            if (!criado)
            {
                mutex.Dispose();
                return null;
            }

            return new InstanciaUnica(mutex);
        }

        /// <summary>solta o mutex: a proxima execucao pode rodar.</summary>
        public void Dispose()
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
