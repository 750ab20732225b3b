/*
 * Keeps a fixed-size ring of integer samples with a running sum, so the average needs no rescan.
 * AddSample overwrites the oldest slot, adjusts the sum by the difference and advances the index
 * cyclically. Resize copies the samples into a new array and keeps the most recent ones when
 * shrinking.
 */
namespace GarleVik.Container
{
    public class CircularBuffer
    {
        private int[] _samples;
        private int _size;
        private int _currentIndex;
        private int _sum;

        public CircularBuffer(int size)
        {
            _size = size;
            _currentIndex = 0;
            _samples = new int[size];
            _sum = 0;
        }

        /// <summary>
        /// This is integer division over the full capacity, so unfilled zero slots count: size 4
        /// holding 10 and 20 gives 30/4 = 7.
        /// </summary>
        public int Value => _sum / _size;

        public int Size => _size;

        public void AddSample(int sample)
        {
            // Subtracting the overwritten value keeps _sum equal to the total of all slots.
            _sum -= _samples[_currentIndex];
            _sum += sample;
            _samples[_currentIndex] = sample;
            IncrementCurrentIndex();
        }

        public void Resize(int size)
        {
            if (size > _size)
            {
                Extend(size);
            }
            else if (size < _size)
            {
                Shrink(size);
            }
        }

        public override string ToString()
        {
            var values = string.Join(",", _samples);
            return $"Avg={this.Value}, Values=[{values}]";
        }

        private void Shrink(int size)
        {
            int[] newSamples = new int[size];
            // Walks backward from the next write slot so the newest samples land at the end:
            // [1,2,3,4] with index 0, shrunk to 2, gives [3,4].
            for (int i = size; i != 0; i--)
            {
                DecrementCurrentIndex();
                int sample = _samples[_currentIndex];
                newSamples[i - 1] = sample;
            }

            _size = size;
            _currentIndex = 0;
            _samples = newSamples;
            UpdateSum();
        }

        private void Extend(int size)
        {
            int[] newSamples = new int[size];
            for (int i = 0; i < _size; i++)
            {
                newSamples[i] = _samples[i];
            }

            // Index 0 would overwrite the oldest sample next, so moving it to the old size sends
            // new samples into the added empty slots instead.
            if (_currentIndex == 0)
            {
                _currentIndex = _size;
            }

            _size = size;
            _samples = newSamples;
        }

        private void UpdateSum()
        {
            _sum = 0;
            foreach (int sample in _samples)
            {
                _sum += sample;
            }
        }

        private void IncrementCurrentIndex()
        {
            if (_currentIndex + 1 == _size)
            {
                _currentIndex = 0;
            }
            else
            {
                _currentIndex++;
            }
        }

        private void DecrementCurrentIndex()
        {
            if (_currentIndex == 0)
            {
                _currentIndex = _size - 1;
            }
            else
            {
                _currentIndex--;
            }
        }
    }
}
