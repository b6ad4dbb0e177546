// Part of the stand-in for Revit's API (SubTransaction, TransactionGroup, failure handling options):
// a sub-transaction and a group are undo levels of the model like a transaction, so a rollback of
// either really undoes what was made inside it. The stand-in posts no failures, so a transaction's
// preprocessor is kept but has nothing to handle.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, WaitForUserInput = 2, ProceedWithRollBack = 3 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity gravidade;
        internal FailureMessageAccessor(FailureSeverity s, string texto) { gravidade = s; Descricao = texto; }
        internal string Descricao { get; }
        public FailureSeverity GetSeverity() => gravidade;
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> mensagens;
        internal FailuresAccessor(IEnumerable<FailureMessageAccessor> m) { mensagens = new List<FailureMessageAccessor>(m); }
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(mensagens);
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Só avisos podem ser apagados.");
            mensagens.Remove(failure);
        }
    }

    public partial class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }
        internal IFailuresPreprocessor Preprocessador { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessador = preprocessor; return this; }
    }

    public partial class Transaction
    {
        private FailureHandlingOptions opcoesFalha = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => opcoesFalha;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => opcoesFalha = options;
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document doc;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { doc = document; }

        public TransactionStatus Start()
        {
            if (doc.transacaoAberta == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Uma subtransação precisa de uma transação aberta.");
            if (status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A subtransação já foi iniciada.");
            doc.AbrirNivel();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => Fechar(true);
        public TransactionStatus RollBack() => Fechar(false);

        private TransactionStatus Fechar(bool confirmar)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A subtransação não foi iniciada.");
            doc.FecharNivel(confirmar);
            return status = confirmar ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }

        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private string nome;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, null) { }
        public TransactionGroup(Document document, string name) { doc = document; nome = name; }

        public TransactionStatus Start() => Start(nome);
        public TransactionStatus Start(string name)
        {
            nome = name ?? nome;
            if (doc.transacaoAberta != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Há uma transação aberta: o grupo não pode começar.");
            doc.AbrirNivel();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate() => Fechar(true);
        public TransactionStatus RollBack() => Fechar(false);

        private TransactionStatus Fechar(bool confirmar)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O grupo não foi iniciado.");
            if (doc.transacaoAberta != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Há uma transação aberta dentro do grupo.");
            doc.FecharNivel(confirmar);
            return status = confirmar ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }

        public void Dispose() { if (status == TransactionStatus.Started && doc.transacaoAberta == null) RollBack(); }
    }
}
