namespace MelnoLor {
    // A player currently on the server, with their car.
    class Driver {
        /// <summary>
        /// Filled by ServerStatus.Fetch, which stores "" rather than null when a field is absent.
        /// </summary>
        public string Name;
        public string Car;
    }
}
